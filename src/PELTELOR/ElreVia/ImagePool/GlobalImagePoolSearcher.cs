using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Implementation of interface IGlobalImagePoolSearcher.
    /// Searches for image ids in the Global Image Pool. If the Global Image Pool does not exist, it is created.
    /// </summary>
    [TypeGuid("{EEC06958-B52A-493D-AE6B-46BDE39BA11C}")]
    public class GlobalImagePoolSearcher : IGlobalImagePoolSearcher
    {
        #region Constructors

        /// <summary>
        /// ctor
        /// </summary>
        public GlobalImagePoolSearcher()
        {
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="iSearchingProject">The project handle of the project, where the object is.</param>
        /// <param name="gdSearchingObject">The guid of the object, the POU decl of which should be searched for image ids.</param>
        /// <param name="bApplicationGuid">if <b>True</b> the guid in <c>gdSearchingObject</c> specifies an application object, else a device object.</param>
        public GlobalImagePoolSearcher(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
            Initialize(iSearchingProject, gdSearchingObject, bApplicationGuid);
        }
        #endregion Constructors

        #region IGlobalImagePoolSearcher Members

        /// <summary>
        /// Initializes the searching.
        /// </summary>
        /// <param name="iSearchingProject">The project handle of the project, where the object is.</param>
        /// <param name="gdSearchingObject">The guid of the object, the POU decl of which should be searched for image ids.</param>
        /// <param name="bApplicationGuid">If <c>True</c> then guid refers to an Application object.</param>
        public void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
            _iSearchingProjectHandle = iSearchingProject;
            _bApplicationGuid = bApplicationGuid;
            _mosSearchingObject = APEnvironment.ObjectMgr.GetMetaObjectStub(_iSearchingProjectHandle, gdSearchingObject);

            // If the given GUID does not point to an application object, find its parent object (if existing)
            if (!_bApplicationGuid && _mosSearchingObject.ParentObjectGuid != Guid.Empty)
            {
                IMetaObjectStub parentObj = APEnvironment.ObjectMgr.GetMetaObjectStub(
                    _iSearchingProjectHandle, _mosSearchingObject.ParentObjectGuid);
                if (typeof(IApplicationObject).IsAssignableFrom(parentObj.ObjectType))
                {
                    // Redirect to the parent, because it is an application object
                    _bApplicationGuid = true;
                    // _appGuid stays Guid.Empty when neither the object nor its parent is an
                    // application, and then project-level pools are used.
                    _appGuid = parentObj.ObjectGuid;
                }
            }
            else if (_bApplicationGuid)
            {
                _appGuid = _mosSearchingObject.ObjectGuid;
            }
        }

        /// <summary>
        /// Finds the pool GlobalImagePool.
        /// </summary>
        /// <param name="allGlobalImagePools">All the global image pools.</param>
        /// <returns>The meta object stub of the global image pool object; it is created if not found.</returns>
        public IMetaObjectStub FindPoolGlobalImagePool(List<IMetaObjectStub> allGlobalImagePools)
        {
            foreach (var mosGlobalImagePool in allGlobalImagePools)
            {
                // A global pool with no parent is the project-level one; if none exists, a new one
                // is created, which changes the project.
                if (mosGlobalImagePool.ParentObjectGuid == Guid.Empty)
                {
                    return mosGlobalImagePool;
                }
            }
            return CreateGlobalImagePool();
        }

        /// <summary>
        /// Finds the app global image pool.
        /// </summary>
        /// <param name="allGlobalImagePools">All the global image pools.</param>
        /// <returns>The meta object stub of the global image pool object; it is created if not found.</returns>
        public IMetaObjectStub FindAppGlobalImagePool(List<IMetaObjectStub> allGlobalImagePools)
        {
            foreach (var mosGlobalImagePool in allGlobalImagePools)
            {
                // Any global pool that has a parent is taken, without checking that the parent is
                // _appGuid; the list passed in is expected to be filtered already.
                if (mosGlobalImagePool.ParentObjectGuid != Guid.Empty)
                {
                    return mosGlobalImagePool;
                }
            }

            return CreateGlobalImagePool();
        }

        /// <summary>
        /// Searching for the given file name in the global image pools.
        /// If no such entry exists, the global image pool to add it to is returned, created if necessary.
        /// </summary>
        /// <param name="stFileName">The file name for which to search for an image id.</param>
        /// <param name="bExists">Indicats, whether the image number already exists</param>
        /// <param name="stId">The image id, if it already exists, otherwise empty.</param>
        /// <returns>Returns the stub of the global image pool, where the image was found or should be added.</returns>
        public IMetaObjectStub SearchForImagePool(string stFileName, out bool bExists, out string stId)
        {
            List<IMetaObjectStub> allGobalImagePools = FindAllGlobalImagePoolsInSearchOrder();
            foreach (var mosGobalImagePool in allGobalImagePools)
            {
                if (CheckImagePoolForEntry(mosGobalImagePool, stFileName, out stId))
                {
                    bExists = true;
                    return mosGobalImagePool;
                }
            }
            stId = string.Empty;
            bExists = false;

            // When pools are application-specific and an application is known, a missing entry
            // goes to that application's global pool.
            if (_appGuid != Guid.Empty
                && ImagePoolUtilities.GetNoPoolObjectsProjectSpecific(_iSearchingProjectHandle, true))
            {
                return FindAppGlobalImagePool(allGobalImagePools);
            }

            // Find or create global pool global image pool
            IMetaObjectStub mosGlobal = FindPoolGlobalImagePool(allGobalImagePools);
            return mosGlobal;
        }

        private List<IMetaObjectStub> FindAllGlobalImagePoolsInSearchOrder()
        {
            List<IMetaObjectStub> globalImagePools = new List<IMetaObjectStub>();

            // Get all GlobalImagePoolObjects
            Guid[] aObjects = APEnvironment.ObjectMgr.GetAllObjects(_iSearchingProjectHandle);
            foreach (Guid gdObject in aObjects)
            {
                IMetaObjectStub mosSub = APEnvironment.ObjectMgr.GetMetaObjectStub(_iSearchingProjectHandle, gdObject);

                if (typeof(IGlobalImagePoolObject).IsAssignableFrom(mosSub.ObjectType))
                {
                    // if project specific entries exist, find ones only
                    if (ImagePoolUtilities.GetNoPoolObjectsProjectSpecific(_iSearchingProjectHandle, true))
                    {
                        // In application-specific mode only the global pools directly under the
                        // searching application are kept; with no application found, the
                        // project-level ones, where CreateGlobalImagePool puts the pool then.
                        if (mosSub.ParentObjectGuid == _appGuid)
                        {
                            globalImagePools.Add(mosSub);
                        }
                    }
                    else
                    {
                        globalImagePools.Add(mosSub);
                    }
                }
            }
            return globalImagePools;
        }

        #endregion IGlobalImagePoolSearcher Members

        #region Private Methods

        private IMetaObjectStub CreateGlobalImagePool()
        {
            IObject obj = APEnvironment.CreateGlobalImagePoolObject();
            Guid idNewGlobalImagePool = Guid.NewGuid();

            Guid idParentObjectAddAt = _appGuid;
            // A project-level pool always gets the fixed key GUID_GLOBALIMAGEPOOLOBJECT, so only
            // one can exist; application-level pools get a new Guid.
            if (_appGuid == Guid.Empty || !ImagePoolUtilities.GetNoPoolObjectsProjectSpecific(_iSearchingProjectHandle, true))
            {
                idParentObjectAddAt = Guid.Empty;
                idNewGlobalImagePool = GUID_GLOBALIMAGEPOOLOBJECT;
            }

            Guid idGlobalImagePoolObject = APEnvironment.ObjectMgr.AddObject(
                _iSearchingProjectHandle, idParentObjectAddAt, idNewGlobalImagePool, obj, "GlobalImagePool", -1);
            return APEnvironment.ObjectMgr.GetMetaObjectStub(_iSearchingProjectHandle, idGlobalImagePoolObject);
        }

        /// <summary>
        /// Checks the given image pool, if it has an entry for the given file name.
        /// If an entry is present, true is returned and the image id is set in <c>stId</c>.
        /// If no entry is found, false is returned.
        /// </summary>
        /// <param name="mosImagePool">The image pool object.</param>
        /// <param name="stFileName">The file name.</param>
        /// <param name="stId">The image id, if an entry is found, in which the file name is present.</param>
        /// <returns><c>True</c>, if a matching entry is found, otherwise <c>False</c></returns>
        private bool CheckImagePoolForEntry(IMetaObjectStub mosImagePool, string stFileName, out string stId)
        {
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(
                mosImagePool.ProjectHandle,
                mosImagePool.ObjectGuid);
            IImagePoolObject ipo = (IImagePoolObject)mo.Object;

            int nGlobalIndex = -1;

            // we mustn't take the filename, but only the last segment

            int nPathDelim = stFileName.LastIndexOf("\\");
            int nSuffixDelim = stFileName.LastIndexOf(".");
            if (nSuffixDelim < nPathDelim) // a dot only in the folder: the whole file name
                nSuffixDelim = stFileName.Length;

            string stIdSegment = string.Empty;
            if (nPathDelim >= 0 && nSuffixDelim >= 0)
            {
                stIdSegment = stFileName.Substring(nPathDelim + 1, nSuffixDelim - nPathDelim - 1);
            }
            else if (nSuffixDelim >= 0)
            {
                stIdSegment = stFileName.Substring(0, nSuffixDelim);
            }
            else
            {
                stIdSegment = stFileName;
            }

            // A dot left over, as in "logo.small.png" giving "logo.small", is reported as an error
            // and the id is cut to "logo".
            nSuffixDelim = stIdSegment.IndexOf(".");
            if (nSuffixDelim >= 0)
            {
                string stMessage = Strings.IDContainsPoint;
                APEnvironment.MessageService.Error(stMessage, "ImagePool_GlobalImagePoolSearcher_Invalid_ID");
                stIdSegment = stIdSegment.Substring(0, nSuffixDelim);
            }

            if (ipo.ContainsID(stIdSegment, out nGlobalIndex))
            {
                // ContainsID gives the item index, and the stored ID is returned, which may differ
                // in case from the searched segment.
                stId = ipo.GetImagePoolItem(nGlobalIndex).ID;
                return true;
            }
            else
            {
                stId = string.Empty;
                return false;
            }
        }
        #endregion Private Methods

        #region Private Fields
        // the global image pool key
        static readonly Guid GUID_GLOBALIMAGEPOOLOBJECT = new Guid("{FC78C95F-A5AE-4a77-AECD-C933E8F27592}");

        private int _iSearchingProjectHandle;
        private IMetaObjectStub _mosSearchingObject = null;
        private bool _bApplicationGuid = false;
        private Guid _appGuid = Guid.Empty;
        #endregion Private Fields
    }
}

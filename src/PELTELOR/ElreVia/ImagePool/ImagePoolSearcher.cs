using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Implementation of the <see cref="IImagePoolSearcher"/> interface.
    /// </summary>
    [TypeGuid("{9FA073FA-1519-4c3e-9695-624712FC4C88}")]
    public class ImagePoolSearcher : IImagePoolSearcher2
    {
        /// <summary>
        /// ctor
        /// </summary>
        public ImagePoolSearcher()
        {
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="iSearchingProject">The project handle.</param>
        /// <param name="gdSearchingObject">The global identifier.</param>
        /// <param name="bApplicationGuid">If <c>True</c> then the specified GUID refers to an Application object.</param>
        public ImagePoolSearcher(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
            Initialize(iSearchingProject, gdSearchingObject, bApplicationGuid);
        }


        #region IImagePoolSearcher Members

        /// <summary>
        /// Initializes the searcher.
        /// </summary>
        /// <param name="iSearchingProject">The project handle.</param>
        /// <param name="gdSearchingObject">The object guid.</param>
        /// <param name="bApplicationGuid">If <c>True</c> then the object guid references to an Application object.</param>
        public void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
            _iSearchingProjectHandle = iSearchingProject;
            _bApplicationGuid = bApplicationGuid;
            _mosSearchingObject = APEnvironment.ObjectMgr.GetMetaObjectStub(_iSearchingProjectHandle, gdSearchingObject);

            // If the given GUID does not point to an application object, find its parent object (if existing)
            if (!_bApplicationGuid && _mosSearchingObject.ParentObjectGuid != Guid.Empty && CompilerVersions.GE_V34_3)
            {
                var parentObj = APEnvironment.ObjectMgr.GetMetaObjectStub(_iSearchingProjectHandle, _mosSearchingObject.ParentObjectGuid);
                if (typeof(IApplicationObject).IsAssignableFrom(parentObj.ObjectType))
                {
                    // Redirect to the parent, because it is an application object
                    _bApplicationGuid = true;
                    _mosSearchingObject = parentObj;
                }
            }
        }

        /// <summary>
        /// Searches for the specified image pool ID.
        /// </summary>
        /// <param name="stImageId">The id of the image.</param>
        /// <returns>The corresponding image pool object.</returns>
        public IImagePoolObject SearchForImagePool(string stImageId)
        {
            if (stImageId == null)
                throw new ArgumentNullException("stId");
            // A dotted id such as "Lib.Pool.Img" is split so every segment goes in as the path and
            // the last one, "Img", becomes the id; Split always yields at least one element, so
            // the null return below is not reached.
            var stringArray = stImageId.Split('.');
            if (stringArray.Length >= 2)
                return SearchForImagePool(stringArray, stringArray[stringArray.Length - 1]);
            if (stringArray.Length == 1)
                return SearchForImagePool(null, stringArray[0]);
            return null;
        }

        /// <summary>
        /// Searches for the specified image pool ID.
        /// </summary>
        /// <param name="stPath">The path expression.</param>
        /// <param name="stId">The id of the image.</param>
        /// <returns>The corresponding image pool object.</returns>
        public IImagePoolObject SearchForImagePool(string[] stPath, string stId)
        {
            int res;
            // Find in ImagePool with path if given
            if (stPath != null)
            {
                // Find image pools as given by the path
                IImagePoolObject ipo = FindImagePoolByPath(stPath);
                if (ipo != null)
                {
                    // The result index from ContainsID is ignored; only the pool that holds the id
                    // matters here.
                    if (ipo.ContainsID(stId, out res))
                        return ipo;
                }

                // With V3.4-Build1 and previous versions no other lookup for image pools when the path has been given
                if (false == CompilerVersions.GE_V34_1)
                    return null;
            }

            // Iterate over all ImagePools in search order
            IMetaObjectStub[] aImagePools = GetImagePoolStubsInSearchOrder();
            foreach (IMetaObjectStub imagePoolStub in aImagePools)
            {
                IImagePoolObject ipo = (IImagePoolObject)APEnvironment.ObjectMgr.GetObjectToRead(imagePoolStub.ProjectHandle, imagePoolStub.ObjectGuid).Object;

                // Pools are tested in the order built by GetImagePoolStubsInSearchOrder, so an id
                // defined in several pools resolves to the first one in that order.
                if (ipo.ContainsID(stId, out res))
                    return ipo;

                // ELREVIA V3.5 SP1 checks only in ImagePool, which has the name of the last element in the path
                if (null != stPath && APEnvironment.CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0) &&
                    2 <= stPath.Length)
                {
                    // Check this ImagePool, if it has the name of the last element in the path
                    if (imagePoolStub.Name == stPath[stPath.Length - 2])
                        return null;
                }
            }

            // Not found
            return null;
        }

        /// <summary>
        /// Gets the setting value of looking up the global image pool.
        /// </summary>
        public bool LookInGlobalImagePool
        {
            get { return _bLookInGlobal; }
            set { _bLookInGlobal = value; }
        }

        /// <summary>
        /// Gets the setting value of looking up the image pools of the libraries.
        /// </summary>
        public bool LookInLibraries
        {
            get { return _bLookInLibraries; }
            set { _bLookInLibraries = value; }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Find an image pool by the given qualified path
        /// </summary>
        /// <param name="stPath">The path</param>
        /// <returns>The image pool object, otherwise null</returns>
        private IImagePoolObject FindImagePoolByPath(string[] stPath)
        {
            // Path[0] name of the library, from which ImagePool may be found
            if (2 == stPath.Length)
            {
                IImagePoolObject ipo;
                // With two segments the first one is taken as a pool name, for example "Pool.Img"
                // looks for a pool called "Pool" before it is treated as a library namespace.
                string stName = stPath[0];

                ICollection<IMetaObjectStub> mosAppEtc = GetAppEtcImagePools();
                ipo = FindByName(mosAppEtc, stName);
                if (null != ipo)
                    return ipo;

                // Second: Check global image pool of the primary project
                ICollection<IMetaObjectStub> mosPools = GetPoolImagePools(APEnvironment.Engine.Projects.PrimaryProject.Handle);
                // Project-level pools of the primary project come after the pools on the
                // application or device chain, so a same-named pool on that chain wins.
                ipo = FindByName(mosPools, stName);
                if (null != ipo)
                    return ipo;

                // Third: Check image pools in the libraries
                if (LookInLibraries)
                {
                    foreach (IProject proj in APEnvironment.Engine.Projects.Projects)
                    {
                        // The primary project was already searched above; only library projects
                        // are left.
                        if (!proj.Primary)
                        {
                            mosPools = GetPoolImagePools(proj.Handle);
                            ipo = FindByName(mosPools, stName);
                            if (null != ipo)
                                return ipo;
                        }
                    }
                }

                // recheck with namespace semantic
                if (CompilerVersions.GE_V34_1)
                {
                    return FindImagePoolByNamespacePath(stPath);
                }
            }
            else      // search for path.path.ImagePool...
            {
                // Three or more segments are always read as namespace.namespace...pool.
                return FindImagePoolByNamespacePath(stPath);
            }
            return null;
        }

        /// <summary>
        /// This older walk keeps two trailing entries and does not stop on a dependency that fails
        /// to match, so the path may be consumed without a real match.
        /// </summary>
        private ILibManItem FindLibManItemObsolete(List<ILibManObject> lstLibManCandidates, List<string> lstPath)
        {
            ILibManItem lmiFound = null;
            foreach (ILibManObject lmo in lstLibManCandidates)
            {
                ILibManItem[] arResult = lmo.GetAllLibraries(false);
                for (int ii = 0; ii < arResult.Length; ii++)
                {
                    try
                    {
                        ILibManItem lmiCurrent = arResult[ii];
                        if (0 == String.Compare(lmiCurrent.Namespace, lstPath[0].ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            lmiFound = lmiCurrent;
                            // The path list is shared with the caller and shortened in place; the
                            // caller reads what is left after the walk.
                            lstPath.RemoveAt(0);
                            while (lstPath.Count > 2)
                            {
                                ILibManItem[] arDep = lmiFound.GetDependencies();
                                foreach (ILibManItem lmiDep in arDep)
                                {
                                    if (0 == String.Compare(lmiDep.Namespace, lstPath[0].ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        lmiFound = lmiDep;
                                    }
                                }
                                lstPath.RemoveAt(0);
                            }
                        }
                    }
                    catch { }
                }
            }
            return lmiFound;

        }

        /// <summary>
        /// Walks the namespace path from a top-level library through its dependencies and removes
        /// each matched segment from the path; on return the list holds only what was not matched.
        /// </summary>
        private ILibManItem FindLibManItem(List<ILibManObject> lstLibManCandidates, List<string> lstPath)
        {
            ILibManItem lmiFound = null;
            // Below V3.4.3 the older walk in FindLibManItemObsolete is used instead.
            if (CompilerVersions.GE_V34_3)
            {
                foreach (var lmo in lstLibManCandidates)
                {
                    ILibManItem[] arResult = lmo.GetAllLibraries(false);
                    for (int ii = 0; ii < arResult.Length; ii++)
                    {
                        try
                        {
                            ILibManItem lmiCurrent = arResult[ii];
                            if (0 == String.Compare(lmiCurrent.Namespace, lstPath[0].ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                lmiFound = lmiCurrent;
                                lstPath.RemoveAt(0);         // the first entry of the path

                                // Stops with one entry left, which is taken as the pool or image
                                // name.
                                while (lstPath.Count > 1)      // the image pool is the last entry of the path
                                {
                                    Boolean foundNextEntryInPath = false;

                                    ILibManItem[] arDep = lmiFound.GetDependencies();
                                    foreach (ILibManItem lmiDep in arDep)
                                    {
                                        if (0 == String.Compare(lmiDep.Namespace, lstPath[0].ToString(), StringComparison.OrdinalIgnoreCase))
                                        {
                                            lmiFound = lmiDep;
                                            lstPath.RemoveAt(0);
                                            foundNextEntryInPath = true;
                                            break;
                                        }
                                    }
                                    // An unmatched dependency ends the walk, and the unmatched
                                    // segments stay in the path.
                                    if (!foundNextEntryInPath)
                                        break;
                                }
                                // Only the first library whose namespace matches is followed.
                                break;
                            }
                        }
                        catch { }
                    }
                    if (null != lmiFound)
                        return lmiFound;
                }
            }
            else
            {
                return FindLibManItemObsolete(lstLibManCandidates, lstPath);
            }
            return null;
        }

        private IImagePoolObject FindImagePoolByNamespacePath(string[] stPath)
        {
            IImagePoolObject ipo = null;
            var path = new List<string>(stPath);

            // find all LibMgr objects, first check for applicationid
            var objs = APEnvironment.ObjectMgr.GetAllObjects(APEnvironment.Engine.Projects.PrimaryProject.Handle);
            var libmans = new List<ILibManObject>();
            foreach (var guid in objs)
            {
                var mos = APEnvironment.ObjectMgr.GetMetaObjectStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, guid);
                if (typeof(ILibManObject).IsAssignableFrom(mos.ObjectType))
                {
                    if (mos.ParentObjectGuid == Guid.Empty ||
                        (CompilerVersions.GE_V34_1 && _bApplicationGuid &&
                            mos.ParentObjectGuid == _mosSearchingObject.ObjectGuid))
                    {
                        var mo = APEnvironment.ObjectMgr.GetObjectToRead(APEnvironment.Engine.Projects.PrimaryProject.Handle, guid);
                        libmans.Add((ILibManObject)mo.Object);
                    }
                }
            }

            // After this call, path holds the unmatched tail, and its length picks the branch
            // below.
            var foundLibManitem = FindLibManItem(libmans, path);

            if (null != foundLibManitem)
            {
                IProject proj = GetProjectFromLibManItem(foundLibManitem);
                if (null != proj)
                {
                    if (CompilerVersions.GE_V34_3)
                    {
                        // virtual libraries
                        if (path.Count > 1)
                        {
                            // don't want to find the ImagePool of the library
                            var mosPools = GetPoolImagePools(proj.Handle);
                            ipo = FindByName(mosPools, path[0].ToString());
                            if (null != ipo)
                                return ipo;
                        }
                        else if (path.Count == 1) // the ImagePool name has been given
                        {
                            // find in GlobalImagePool or Pool-ImagePools with this name
                            // the GlobalImagePool overwrite other entries
                            string stName = path[0];
                            List<IMetaObjectStub> mosses = new List<IMetaObjectStub>();

                            // first check global image pool
                            IMetaObjectStub mosGlobal = GetGlobalImagePool(proj.Handle);
                            if (null != mosGlobal)
                                mosses.Add(mosGlobal);

                            // there should only one pool in the library
                            mosses.AddRange(GetPoolImagePools(proj.Handle));

                            foreach (IMetaObjectStub mos in mosses)
                            {
                                var result = CheckImagePoolForEntry(mos, stName);
                                if (null != result)
                                    return result;
                            }
                        }
                        else    // we search for the global image pool, when an empty path has been given, for example for file includes
                        {
                            IMetaObjectStub mosGlobal = GetGlobalImagePool(proj.Handle);
                            if (null != mosGlobal)
                                return (IImagePoolObject)APEnvironment.ObjectMgr.GetObjectToRead(mosGlobal.ProjectHandle, mosGlobal.ObjectGuid).Object;
                        }
                    }
                    else        // deprecated
                    {
                        return FindImagePoolInProjectObsolete(proj.Handle, path);
                    }
                }
            }
            return null;
        }

        // Checks the specified ImagePool, if it contains an image with the specified Id.
        // If not, null is returned.
        private IImagePoolObject CheckImagePoolForEntry(IMetaObjectStub mosImagePool, string stSearchedEntry)
        {
            int res;
            IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(mosImagePool.ProjectHandle, mosImagePool.ObjectGuid);
            IImagePoolObject ipo = (IImagePoolObject)mo.Object;
            if (ipo.ContainsID(stSearchedEntry, out res))
                return ipo;

            return null;
        }


        private IImagePoolObject FindImagePoolInProjectObsolete(int nProjectHandle, List<string> lstPath)
        {
            if (!CompilerVersions.GE_V34_1) // for compatibility, but there shouldn't be any globalimagepool in the project
            {
                ICollection<IMetaObjectStub> mosPools = GetPoolImagePools(nProjectHandle);
                var ipo = FindByName(mosPools, lstPath[0].ToString());
                if (null != ipo)
                    return ipo;
            }
            if (lstPath.Count > 1)
            {
                ICollection<IMetaObjectStub> mosPools = GetPoolImagePools(nProjectHandle);
                var ipo = FindByName(mosPools, lstPath[0].ToString());
                if (null != ipo)
                    return ipo;
            }
            else
            {
                // search for global image pool
                IMetaObjectStub mosGlobal = GetGlobalImagePool(nProjectHandle);
                if (null != mosGlobal)
                    return (IImagePoolObject)APEnvironment.ObjectMgr.GetObjectToRead(mosGlobal.ProjectHandle, mosGlobal.ObjectGuid).Object;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the item is neither a resolved managed item nor a resolved
        /// placeholder, and then no project can match it.
        /// </summary>
        private static string GetResolvedDisplayName(ILibManItem item)
        {
            string stRes = null;
            if (item is IManagedLibManItem && null != ((IManagedLibManItem)item).ManagedLibrary)
            {
                stRes = ((IManagedLibManItem)item).ManagedLibrary.DisplayName;
            }
            else if (item is IPlaceholderLibManItem && null != ((IPlaceholderLibManItem)item).EffectiveResolution)
            {
                stRes = ((IPlaceholderLibManItem)item).EffectiveResolution.DisplayName;
            }
            return stRes;
        }

        private static IProject GetProjectFromLibManItem(ILibManItem lmi)
        {
            System.Diagnostics.Debug.Assert(null != lmi);

            foreach (IProject proj in APEnvironment.Engine.Projects.Projects)
            {
                // A library project is matched when its Id equals the resolved display name,
                // compared ignoring case.
                if (proj.Library && 0 == string.Compare(proj.Id, GetResolvedDisplayName(lmi), StringComparison.OrdinalIgnoreCase))
                {
                    return proj;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the image pool meta object stubs in the defined search order.
        /// </summary>
        /// <returns>Array of image pool objects in search order.</returns>
        public IMetaObjectStub[] GetImagePoolStubsInSearchOrder()
        {
            var resIps = new List<IMetaObjectStub>();

            // first check global image pool
            if (LookInGlobalImagePool)
            {
                IMetaObjectStub mosGlobal = GetGlobalImagePool(APEnvironment.Engine.Projects.PrimaryProject.Handle);
                if (null != mosGlobal)
                    resIps.Add(mosGlobal);
            }
            // second check other image pools...
            // ... hooked up to the application/visualization or devices inside the primary project
            resIps.AddRange(GetAppEtcImagePools());
            // ... hooked up in the primary project
            resIps.AddRange(GetPoolImagePools(APEnvironment.Engine.Projects.PrimaryProject.Handle));

            // third check image pools in the libraries
            if (LookInLibraries)
            {
                foreach (var project in APEnvironment.Engine.Projects.Projects)
                {
                    if (!project.Primary)
                    {
                        if (LookInGlobalImagePool)
                        {
                            var mosGlobal = GetGlobalImagePool(project.Handle);
                            if (null != mosGlobal)
                            {
                                if (_iSearchingProjectHandle == project.Handle && CompilerVersions.GE_V34_1)
                                    resIps.Insert(0, mosGlobal);
                                else
                                    resIps.Add(mosGlobal);
                            }
                        }
                        if (_iSearchingProjectHandle == project.Handle && CompilerVersions.GE_V34_1)
                        {
                            // Inserted after the global pool above, so the pool-level pools end up
                            // in front of it at index 0.
                            resIps.InsertRange(0, GetPoolImagePools(project.Handle));
                        }
                        else
                        {
                            resIps.AddRange(GetPoolImagePools(project.Handle));
                        }
                    }
                }
            }

            return resIps.ToArray();
        }

        /// <summary>
        /// Gets the image pool objects, which are directly dependend on the application object (Etc-ImagePools + PLC-Device-GlobalImagePools + PLC-Device-Pool-ImagePools + 3.5.3.20: Application-GlobalImagePool).
        /// </summary>
        /// <returns></returns>
        private ICollection<IMetaObjectStub> GetAppEtcImagePools()
        {
            List<IMetaObjectStub> aImagePools = new List<IMetaObjectStub>();
            IMetaObjectStub mosCurrent = _mosSearchingObject;
            while (null != mosCurrent)
            {
                // This flag is not changed during the walk, so parents reached higher up also get
                // their own children added.
                if (_bApplicationGuid)
                {
                    aImagePools.AddRange(GetImagePoolsFromChildObjects(mosCurrent.ProjectHandle, mosCurrent.ObjectGuid));
                }

                if (mosCurrent.ParentObjectGuid != Guid.Empty)
                {
                    // Get the child image pools of the parent of the Device object
                    aImagePools.AddRange(GetImagePoolsFromChildObjects(mosCurrent.ProjectHandle, mosCurrent.ParentObjectGuid));

                    // Go up in the Hierarchy
                    mosCurrent = APEnvironment.ObjectMgr.GetMetaObjectStub(
                        mosCurrent.ProjectHandle, mosCurrent.ParentObjectGuid);
                }
                else
                {
                    mosCurrent = null;
                }
            }
            return aImagePools;
        }

        /// <summary>
        /// Gets the image pools of the specified project.
        /// This does <b>not</b> include the GlobalImagePool, because providing that would fail to compile 3.4.2.0 and earlier.
        /// <see cref="GetGlobalImagePool"/> must be called explicitly.
        /// </summary>
        /// <param name="iProjectHandle">The project handle.</param>
        private ICollection<IMetaObjectStub> GetPoolImagePools(int iProjectHandle)
        {
            // Served from ImagePoolCache, so stubs can reflect the cache state rather than a fresh
            // scan.
            return ImagePoolCache.Singleton.GetPoolImagePools(iProjectHandle);
        }

        /// <summary>
        /// Gets the <see cref="IMetaObjectStub"/> of the project's <see cref="IGlobalImagePoolObject"/>.
        /// </summary>
        /// <param name="iProjectHandle">Handle of the project.</param>
        /// <returns>May return <c>null</c> if no GlobalImagePool exists.</returns>
        private IMetaObjectStub GetGlobalImagePool(int iProjectHandle)
        {
            return ImagePoolCache.Singleton.GetGlobalImagePool(iProjectHandle);
        }

        /// <summary>
        /// Gets the IMagePoolObjects of the child objects of the specified PLC device.
        /// </summary>
        /// <param name="iProjectHandle">The project handle.</param>
        /// <param name="gdParent">The guid of the PLC device object.</param>
        private ICollection<IMetaObjectStub> GetImagePoolsFromChildObjects(int iProjectHandle, Guid gdParent)
        {
            List<IMetaObjectStub> res = new List<IMetaObjectStub>();

            IMetaObjectStub mosDevice = APEnvironment.ObjectMgr.GetMetaObjectStub(
                iProjectHandle, gdParent);

            foreach (Guid gd in mosDevice.SubObjectGuids)
            {
                IMetaObjectStub mosChild = APEnvironment.ObjectMgr.GetMetaObjectStub(
                    iProjectHandle, gd);

                if (typeof(IImagePoolObject).IsAssignableFrom(mosChild.ObjectType))
                {
                    res.Add(mosChild);
                }
            }

            return res;
        }

        private IImagePoolObject FindByName(ICollection<IMetaObjectStub> mosses, string stName)
        {
            foreach (IMetaObjectStub mos in mosses)
            {
                // The first pool whose name matches, ignoring case, is returned; other pools with
                // the same name are not considered.
                if (0 == string.Compare(mos.Name, stName, StringComparison.OrdinalIgnoreCase))
                {
                    IMetaObject mo = APEnvironment.ObjectMgr.GetObjectToRead(mos.ProjectHandle, mos.ObjectGuid);
                    return (IImagePoolObject)mo.Object;
                }
            }
            return null;
        }

        #endregion private methods

        /// <summary>
        /// Set by Initialize; the searching methods expect Initialize or the three-argument
        /// constructor to have run first.
        /// </summary>
        int _iSearchingProjectHandle;
        IMetaObjectStub _mosSearchingObject;
        bool _bApplicationGuid;
        /// <summary>
        /// Both look-up switches default to on.
        /// </summary>
        bool _bLookInGlobal = true;
        bool _bLookInLibraries = true;
    }
}

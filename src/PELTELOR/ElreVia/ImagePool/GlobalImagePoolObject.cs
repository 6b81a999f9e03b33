using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.ImagePool;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Object containing the global bitmaps
	/// </summary>
	[TypeGuid("{795B536D-9CEC-4fc3-A972-50E1E08D20E8}")]
	[StorageVersion("3.3.0.0")]
	public class GlobalImagePoolObject : ImagePoolObject, IGlobalImagePoolObject, IMergeableObject
	{
        // for implementing IDisposable
        private bool _bDisposed = false;
        
        /// <summary>
        /// Constructor
        /// </summary>
        public GlobalImagePoolObject()
		{
			APEnvironment.ObjectMgr.ObjectRemoving += OnObjectRemoving;
		}

        /// <summary>
        /// Destructor
        /// </summary>
        ~GlobalImagePoolObject()
        {
            Dispose(false);
        }

        /// <summary>
        /// Creates a merger for the object when it already exists in the target project
        /// </summary>
        /// <param name="obj">The source object</param>
        /// <returns>A merger if the source object is a global image pool, otherwise null</returns>
        public IObjectMerger CreateMerger(IObject obj)
        {
            // A merger is offered only when the source is also a global image pool. Otherwise the
            // caller gets null.
            if (obj is IGlobalImagePoolObject)
                return new GlobalImagePoolObjectMerger();
            else
                return null;
        }

        /// <summary>
        /// Add a new global image to the pool.
        /// </summary>
        /// <param name="stImage">File name of the image (with path).</param>
        /// <returns>Always Guid.Empty</returns>
        public Guid AddImage(string stImage)
        {
            return Guid.Empty;
        }

        #region Overrides
        /// <summary>
        /// Definition of the language model.
        /// </summary>
        /// <returns>The language model.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Gendarme.Rules.Portability", "UseManagedPInvokeRule", Justification = "System.String is marshalled the same way on all .NET platforms.")]
        public override string GetLanguageModel() {
            // Only a pool attached to a meta object can report a language model, because the name,
            // parent and project all come from the meta object.
            if (_metaObject == null)
                throw new InvalidOperationException("This object does not belong to a meta object.");

			if (CompilerVersions.GE_V34) {
				if (_metaObject.ParentObjectGuid != Guid.Empty)
                	return base.GetLanguageModel();
				
				// The generated model applies only to a top-level pool in a project that is not a
				// library. For example, a pool named GlobalImagePool gets the model name
				// __POOL_GlobalImagePool.
				IProject proj = APEnvironment.Engine.Projects.GetProjectByHandle(_metaObject.ProjectHandle);
				Debug.Assert(proj != null);
				if (proj.Library)
                	return base.GetLanguageModel();
				else
                	return GenerateLanguageModel("__POOL_" + _metaObject.Name);
			}
			else
                	return base.GetLanguageModel();
        }
        #endregion

        #region Implemented Members of IGlobalImagePoolObject
        /// <summary>
        /// Returns if the item may be renamed.
        /// </summary>
        public bool CanRename {
            get { 
                // Renaming is allowed only while the pool still has its legacy name, which lets
                // the load handler give it its new name.
                if (_metaObject != null && _metaObject.Name == Strings.GlobalBitmapPoolObject_Name)
                    return true;
                else
                    return false; 
            }
        }

        #endregion

        #region Implemented Members (public) of IManagedObject
        /// <summary>
        /// Is the object accepted at the top level of the project?
        /// </summary>
        /// <param name="nProjectHandle">The project, for which the object would be.</param>
        /// <returns>True, if the project does not contain a global image pool yet.</returns>
        public bool AcceptsTopLevel(int nProjectHandle) {
            // This counts pools anywhere in the project, nested ones included, so a second pool is
            // refused even at top level.
            return GetGlobalImagePoolCount(nProjectHandle, true) == 0;
        }

        static int GetGlobalImagePoolCount(bool bAll) {
            if (APEnvironment.Engine.Projects.PrimaryProject == null)
                return 0;
            return GetGlobalImagePoolCount(APEnvironment.Engine.Projects.PrimaryProject.Handle, bAll);
        }
        
        static int GetGlobalImagePoolCount(int nProjectHandle, bool bAll) {
            // With no primary project open, the count is 0 whatever handle is passed.
            if (APEnvironment.Engine.Projects.PrimaryProject == null)
                return 0;
            Guid[] guids = APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle);
            int nCount = 0;
            if (guids != null) {
                foreach (Guid guid in guids) {
                    IMetaObjectStub mo = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guid);
                    // When bAll is false, only top-level objects (those with no parent) are
                    // counted.
                    if (bAll || mo.ParentObjectGuid == Guid.Empty) {
                        if (ReflectionHelper.CheckImplementsInterface(mo.ObjectType, typeof(IGlobalImagePoolObject).FullName)) {
                            nCount++;
                        }
                    }
                }
            }
            return nCount;
        }

        #endregion

        #region Implemented members (public) of IObject		
        /// <summary>
        /// Called after deserialization.
        /// </summary>
        public override void AfterDeserialize() {
            base.AfterDeserialize();
            // Renaming is deferred to the first ObjectLoaded event, because the object may not yet
            // be known to the object manager during deserialization.
            APEnvironment.ObjectMgr.ObjectLoaded += ObjectMgr_ObjectLoaded;
        }

        /// <summary>
        /// The handler detaches after the first ObjectLoaded event whether or not it renamed, so
        /// the rename is tried only once per deserialization.
        /// </summary>
        private void ObjectMgr_ObjectLoaded(object sender, ObjectEventArgs e) {
            if (_metaObject != null && _metaObject.Name == Strings.GlobalBitmapPoolObject_Name
                && APEnvironment.ObjectMgr.ExistsObject(_metaObject.ProjectHandle, _metaObject.ObjectGuid))
                APEnvironment.ObjectMgr.RenameObject(_metaObject.ProjectHandle, _metaObject.ObjectGuid, "GlobalImagePool");
                
            APEnvironment.ObjectMgr.ObjectLoaded -= ObjectMgr_ObjectLoaded;
        }
        #endregion

        #region Implemented members (public) of IStandaloneObject
        /// <summary>
        /// The namespace of the object.
        /// </summary>
        public Guid Namespace {
            get {
                return NamespaceGuid;
            }
        }

        /// <summary>
        /// Checks, if a name would be valid for this object.
        /// </summary>
        /// <param name="stName">The name to check.</param>
        /// <returns>True, if the name is OK, false otherwise.</returns>
        public bool CheckName(string stName) {
            // Only the exact, case-sensitive name GlobalImagePool is valid. It matches the
            // factory's ObjectBaseName and the rename target.
            if (stName == "GlobalImagePool") 
                return true;
            else
                return false;
        }

        /// <summary>
        /// May return a unique id generator for the object.
        /// </summary>
        public IUniqueIdGenerator UniqueIdGenerator {
            get {
                return null;
            }        
        }
        #endregion

        #region private methods
        /// <summary>
		/// event handler for object removing
		/// </summary>
		private void OnObjectRemoving(object sender,ObjectCancelEventArgs e)
		{
            if(e == null) 
                throw new ArgumentNullException("e");

            // this object can never be removable, because it is
            // included in the meta info project.
            if (_metaObject != null && e.ProjectHandle == _metaObject.ProjectHandle
                && e.ObjectGuid == _metaObject.ObjectGuid)
    			e.Cancel(new CannotRemoveGlobalImagePoolObjectException());
		}
        #endregion

        #region Implemented Members (public) of IDisposable: IDisposable interface
        /// <summary>
        /// Disposes of the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
        
        /// <summary>
        /// Disposes of the object
        /// </summary>
        /// <param name="bDisposing"><c>True</c> if explicit disposal is in progress</param>
        private void Dispose(bool bDisposing)
        {
            if(!_bDisposed)
            {
                // A finalizer run only sets the flag. Event detaching needs the object manager,
                // which may already be finalized, so it is done only on explicit disposal.
                if(bDisposing)
                {
                    // detach
                    try
                    {
                        APEnvironment.ObjectMgr.ObjectRemoving -= OnObjectRemoving;
                    }
                    catch {}
                }
                // The flag makes repeated Dispose calls no-ops.
                _bDisposed = true;
            }
        }
        #endregion
		
        /// <summary>
        /// Create an image pool item from an existing file and add it to the image pool.
        /// If the image already exists in the pool just the item is returned.
        /// The image must be in the project folder (or a subfolder).
        /// </summary>
        /// <param name="stImageFileName">File name of the image (with path).</param>
        /// <returns>The new ImagePoolItem or NULL if an error occurred or the user canceled the dialog to locate the file.</returns>
        public IImagePoolItem AddImagePoolItem(string stImageFileName) {
            IFileReference fileReference = null;
            IImagePoolItem imagePoolItem = null;
            int iPositionInPool = -1;

            // remove point to search if exists
            int beginIndex = stImageFileName.LastIndexOf("\\");
            int endIndex = stImageFileName.LastIndexOf(".");
            string ID = String.Empty;            
            if (endIndex < beginIndex) // a dot only in the folder: the whole file name
                endIndex = stImageFileName.Length;

            if (beginIndex >= 0 && endIndex >= 0)
                ID = stImageFileName.Substring(beginIndex + 1, endIndex - beginIndex - 1);
            else if (endIndex >= 0)
                ID = stImageFileName.Substring(0, endIndex);
            else
                ID = stImageFileName;

            // The ID is cut at the last dot, so an earlier dot can remain: "a.b.png" gives "a.b".
            // That case is reported and then shortened to "a".
            endIndex = ID.IndexOf(".");
            if (endIndex >= 0) {
                string message = Strings.IDContainsPoint;
                APEnvironment.MessageService.Error(message, "GlobalImagePool_Invalid_ID"); //$NON-NLS-1$
                ID = ID.Substring(0, endIndex); 
            }
            
            // no dot is allowed in ID because it would not be accessible in 3.1 or 3.2 IEC code
                
            // Id already in pool?
            if (ContainsID(ID, out iPositionInPool))
                return GetImagePoolItem(iPositionInPool);
            fileReference = ImagePoolUtilities.GetFileReferenceByPath(stImageFileName, MetaObject.ProjectHandle, MetaObject.ObjectGuid);
            // The user is asked for a file when the path has no image extension or cannot be
            // turned into a file reference.
            if (fileReference == null || !ImagePoolUtilities.HasImageExtension(stImageFileName)) {
                // else: (ask user) get file reference from existing file...
                OpenFileDialog dlg = new OpenFileDialog();
                try {
                    dlg.Filter = ImagePoolUtilities.FindTargetImageFilter(MetaObject.ProjectHandle, MetaObject.ObjectGuid);
                }
                catch(ArgumentException) {
                    dlg.Filter = Strings.ImagePoolFileFilter;
                }
                dlg.FileName = String.Empty;
                // This fixed session id lets every call restore the dialog state that was last
                // stored under it.
                Guid sessionGuid = new Guid("{5316DCDE-307D-4476-A009-E1BC5936E155}");
                PELTELOR.ElreVia.Controls.Common.FileDialogHelper.RestoreState(dlg, sessionGuid);
                // The dialog is shown only while a primary project is open. Without one,
                // fileReference stays null and null is returned.
                if (APEnvironment.Engine.Projects.PrimaryProject != null
                    && dlg.ShowDialog() == DialogResult.OK) {
                    PELTELOR.ElreVia.Controls.Common.FileDialogHelper.StoreState(dlg, sessionGuid);
                    fileReference = ImagePoolUtilities.GetFileReferenceByPath(dlg.FileName, MetaObject.ProjectHandle, MetaObject.ObjectGuid);
                }
                dlg.Dispose();
            }
            if (fileReference != null) {
                // The image is referenced rather than embedded, and it is set to always update
                // from the file.
                fileReference.Embedded = false;
                fileReference.AutoUpdateMode = AutoUpdateMode.UpdateAlways; // default
                imagePoolItem = CreateItem();
                imagePoolItem.FileID = fileReference.FileId;
                imagePoolItem.ID = Path.GetFileNameWithoutExtension(ID);
            }
            if (imagePoolItem != null)
                Insert(0, imagePoolItem);
            return imagePoolItem;
        }
    }
}

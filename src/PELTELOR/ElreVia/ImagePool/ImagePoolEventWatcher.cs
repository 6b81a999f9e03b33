using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core.External;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Single system instance that tracks project switches, deletions, and copy/paste of image
    /// pools. A second construction throws InvalidOperationException.
    /// </summary>
    [TypeGuid("{0ACB498F-C8E4-41f9-95D8-4CCE8F3734AB}")]
    [SystemInterface("PELTELOR.ElreVia.ImagePool.ImagePoolEventWatcher")]
    public class ImagePoolEventWatcher: ISystemInstanceRequiresInitialization
    {
        private static ImagePoolEventWatcher s_instance;

        public ImagePoolEventWatcher()
        {
            if (s_instance != null)
            {
                throw new System.InvalidOperationException("There must be only one instance of ImagePoolEventWatcher");
            }
            s_instance = this;
        }

        /// <summary>
        /// Handlers are attached here rather than in the constructor because other system instances
        /// such as the object manager may not exist yet. Copy/paste interception is only wired when
        /// the object manager implements ISVInterceptionProvider2.
        /// </summary>
        public void OnAllSystemInstancesAvailable()
        {
            APEnvironment.Engine.Projects.PrimaryProjectSwitched += OnPrimaryProjectSwitched;
            APEnvironment.ObjectMgr.ObjectAdding += ObjectMgr_ObjectAdding;

            var eventWatcherSvInterception = APEnvironment.ObjectMgr as ISVInterceptionProvider2;
            if (eventWatcherSvInterception != null)
            {
                eventWatcherSvInterception.SVNodesCopyingInterception += ObjectMgr_SVNodesCopyingInterception;
                eventWatcherSvInterception.SVNodesPastingInterception += ObjectMgr_SVNodesPastingInterception;
            }
        }

        /// <summary>
        /// Subscribes to structure changes of the new primary project. A null new project, as when
        /// the last project closes, is ignored.
        /// </summary>
        private void OnPrimaryProjectSwitched(IProject oldProject, IProject newProject)
        {
            if (newProject == null)
                return;
            OptionHelper.InitUserGlobalVisuImageFilePath();

            if (APEnvironment.ObjectMgr is not null)
            {
                APEnvironment.ObjectMgr.GetProjectStructure(newProject.Handle).Changed -= OnProjectStructureChanged;
                APEnvironment.ObjectMgr.GetProjectStructure(newProject.Handle).Changed += OnProjectStructureChanged;
            }

            try // do not disturb Project/Open in case of error
            {
                // The helper keeps itself alive through a GCHandle, so the instance is not stored.
                // Failures are only traced so that opening the project still proceeds.
                new ProjectPathHelper(newProject);
            }
            catch (Exception exc)
            {
                System.Diagnostics.Debug.WriteLine(exc.ToString());
            }
        }

        /// <summary>
        /// When an image pool node is deleted, its embedded file references that no other pool lists
        /// are removed too.
        /// Only objects implementing IImagePoolObject5 can do this; other pool objects are skipped.
        /// </summary>
        private void OnProjectStructureChanged(object sender, PSChangedEventArgs e)
        {
            foreach (IPSChange evt in e.Changes)
            {
                //1.) object deleted
                if (evt.AffectedNode is not null && evt.Action == PSChangeAction.Delete
                    && typeof(IImagePoolObject).IsAssignableFrom(evt.AffectedNode.ObjectType))
                {
                    //The application environment complains that it could not load
                    //the meta-object of a certain node on compiling, because we
                    //delete the file references here. We can safely ignore this.
                    if (evt.AffectedNode.GetObject(false) is IImagePoolObject5 imagePoolObject5)
                    {
                        imagePoolObject5.RemoveAll();
                    }
                }
            }
        }

        /// <summary>
        /// Guids are refreshed for plain adds, and for pastes when the event carries a pasted
        /// object. They are skipped only for ObjectAddingEventArgs2 without a pasted object.
        /// </summary>
        private void ObjectMgr_ObjectAdding(object sender, ObjectAddingEventArgs e)
        {
            var ipo = e.Object as ImagePoolObject;
            if (ipo != null)
            {
                var addingEventArgs2 = e as ObjectAddingEventArgs2;
                if (addingEventArgs2 == null || addingEventArgs2.PastedObject != null)
                {
                    //we must set the guids. The prototype cannot do that, because when pasting
                    //the guids are set afterwards. However when serializing the data has already
                    //been written.
                    ipo.UpdateGuids();
                }
            }
        }

        #region Copy/Paste

        /// <summary>
        /// Handles copying of VisualizationElement-FileReferences
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ObjectMgr_SVNodesCopyingInterception(object sender, SVNodesCopyingEventArgs e)
        {
            try
            {
                // This works on a snapshot copy, because e.ObjectsToCopy is extended inside the
                // loop and cannot be enumerated while it changes.
                var objectsToCopy = new LList<Guid>(e.ObjectsToCopy) ;

                foreach (Guid guid in objectsToCopy)
                {
                    IMetaObjectStub stub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, guid);
                    if (typeof(IImagePoolObject).IsAssignableFrom(stub.ObjectType))
                    {
                        IMetaObject metaObj = APEnvironment.ObjectMgr.GetObjectToRead(e.ProjectHandle, guid);
                        if (metaObj is not null)
                        {
                            var imagePoolObject = metaObj.Object as IImagePoolObject;
                            if (imagePoolObject is not null)
                            {
                                //Look if object contains embedded images and copy these
                                for (int i = 0; i < imagePoolObject.Count; ++i)
                                {
                                    IImagePoolItem item = imagePoolObject.GetImagePoolItem(i);
                                    // Only embedded references need their embedded file object
                                    // copied along; external file references are left alone.
                                    IFileReference fr = ImagePoolUtilities.GetFileReferenceById(item.FileID, e.ProjectHandle, guid);
                                    if (fr is not null && fr.Embedded)
                                    {
                                        //We must manually add the EmbeddedFileObject to the list of objects to copy
                                        Guid[] objects = APEnvironment.ObjectMgr.GetAllObjects(e.ProjectHandle, item.FileID);
                                        Debug.Assert(objects is not null);

                                        IMetaObjectStub metaFileObj = null;
                                        // Among all objects carrying the item's file id, the first
                                        // one of type IEmbeddedFileObject is taken. If none is
                                        // found, nothing is added.
                                        foreach (var objGuid in objects)
                                        {
                                            IMetaObjectStub partnerStub = APEnvironment.ObjectMgr.GetMetaObjectStub(e.ProjectHandle, objGuid);
                                            Debug.Assert(partnerStub is not null);

                                            if (typeof(IEmbeddedFileObject).IsAssignableFrom(partnerStub.ObjectType))
                                            {
                                                metaFileObj = partnerStub;
                                                break;
                                            }
                                        }

                                        if (metaFileObj is not null)
                                        {
                                            e.ObjectsToCopy.Add(metaFileObj.ObjectGuid);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //There shall be no exceptions escaping into the environment
            }
        }

        /// <summary>
        /// Drops pasted embedded file objects whose guid already exists in the target project, so
        /// the existing object is reused instead of duplicated.
        /// </summary>
        private void ObjectMgr_SVNodesPastingInterception(object sender, SVNodesPastingEventArgs e)
        {
            try
            {
                ArrayList toRemove = new ArrayList();

                List<Guid> allExistingGuids = new System.Collections.Generic.List<Guid>();
                foreach (IPastedObject pObject in e.ObjectsToPaste)
                {
                    // First pass: collect the guids of every embedded file already referenced by
                    // the pasted image pools, before anything is removed.
                    FillExistingEmbeddedObjectGuids(e, allExistingGuids, pObject);
                }

                //We are pasting here, so our object is not yet in the project. We must
                //just check, if there is some conflicting non-referenced guid of an EmbeddedFileoObject
                //(i.e. it does not belong to a reference in the project) And we are
                //breaking copy/paste a bit here. We will change all occurences of this guid in our
                //FileReference, instead of requiring that only ONE occurence of a guid may exist
                //in the layout.
                //Note: The current version of the engine will throw a message box "Duplicate Guid found"
                //in Engine.cs. Because we resolve all duplicates of EmbeddedFileObjects and
                //all other objects are at their original position, we are safe in that check.
                foreach (IPastedObject pastedObject in e.ObjectsToPaste)
                {
                    if (typeof(IEmbeddedFileObject).IsAssignableFrom(pastedObject.Object.GetType())
                        && allExistingGuids.Contains(pastedObject.ObjectGuid))
                    {
                        toRemove.Add(pastedObject);
                    }
                }

                // Removal happens in a separate pass because e.ObjectsToPaste cannot be modified
                // while it is being enumerated.
                foreach (var objectToRemove in toRemove)
                {
                    e.ObjectsToPaste.Remove(objectToRemove);
                }
                //Because we never duplicate embedded file objects, all data to paste will
                //remain valid now
            }
            catch (Exception)
            {
                //There shall be no exceptions escaping into the environment
            }
        }

        /// <summary>
        /// Adds to allExistingGuids every project object guid that shares the file id of an
        /// embedded reference in a pasted image pool. The list may contain duplicates, which
        /// Contains tolerates.
        /// </summary>
        private static void FillExistingEmbeddedObjectGuids(SVNodesPastingEventArgs e, List<Guid> allExistingGuids, IPastedObject pastedObject)
        {
            if (typeof(IImagePoolObject).IsAssignableFrom(pastedObject.Object.GetType()))
            {
                IImagePoolObject imObj = (IImagePoolObject)pastedObject.Object;

                for (int i = 0; i < imObj.Count; ++i)
                {
                    IFileReference fr = ImagePoolUtilities.GetFileReferenceById(imObj.GetImagePoolItem(i).FileID, e.ProjectHandle, pastedObject.ObjectGuid);
                    if (fr is not null && fr.Embedded)
                    {
                        Guid[] objects = APEnvironment.ObjectMgr.GetAllObjects(e.ProjectHandle, fr.FileId);
                        allExistingGuids.AddRange(objects);
                    }
                }
            }
        }
        #endregion Copy/Paste

        #region helper classes
        /// <summary>
        /// Watches one project's path. When the project is saved as a .library file, a shadow
        /// storage for its file references is created.
        /// </summary>
        private class ProjectPathHelper
        {
            private string _oldPath;
            private readonly int _projectHandle;
            private readonly System.Runtime.InteropServices.GCHandle _handle;

            internal ProjectPathHelper(IProject pro)
            {
                Debug.Assert(pro != null, "pro != null");

                this._oldPath = pro.Path;
                this._projectHandle = pro.Handle;
                // The GCHandle keeps this otherwise unreferenced helper alive until its project
                // stops being primary; it is freed in PrimaryProjectSwitched.
                this._handle = System.Runtime.InteropServices.GCHandle.Alloc(this);

                pro.PathChanged += PathChanged;
                APEnvironment.Engine.Projects.PrimaryProjectSwitched += PrimaryProjectSwitched;
            }

            private void PrimaryProjectSwitched(IProject oldProject, IProject newProject)
            {
                // Teardown runs only when the project being left is the tracked one. The handle is
                // freed exactly once, because the handler unsubscribes itself first.
                if (oldProject is not null && oldProject.Handle == this._projectHandle)
                {
                    oldProject.PathChanged -= PathChanged;
                    APEnvironment.Engine.Projects.PrimaryProjectSwitched -= PrimaryProjectSwitched;
                    this._handle.Free();
                }
            }

            //project is not always a library
            private void PathChanged(IProject project)
            {
                Debug.Assert(project != null, "project != null");

                // Compared against the last path seen, so only a change from non-library to
                // library triggers ProjectBecameLibrary.
                if (project.Path != this._oldPath)
                {
                    if (IsLibrary(project.Path) && !IsLibrary(this._oldPath))
                    {
                        // project was embedded - create shadow storage for all FileReference objects
                        ImagePoolUtilities.ProjectBecameLibrary(project.Handle);
                    }
                    this._oldPath = project.Path;
                }
            }

            private static bool IsLibrary(string path)
            {
                Debug.Assert(path != null, "path != null");
                // Case-insensitive extension check, so "X.LIBRARY" counts as a library.
                return Path.GetExtension(path).ToLowerInvariant() == ".library";
            }
        }
        #endregion helper classes
    }
}

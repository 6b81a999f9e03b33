// Stand-in of the environment's object manager and project manager: projects and their objects
// in memory, read and modify copies, the object events, and project files written with the
// binary archive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.Host
{
    class StoredObject
    {
        public Guid Guid;
        public Guid Parent;
        public string Name;
        public object Object;
        public List<IObjectProperty> Properties = new List<IObjectProperty>();
        public List<Guid> Children = new List<Guid>();
    }

    class ProjectData : IProject
    {
        private string _stPath;

        public int Handle { get; set; }
        public string Id { get; set; }
        public bool Primary { get; set; }
        public bool Library { get { return _stPath != null && _stPath.EndsWith(".library", StringComparison.OrdinalIgnoreCase); } }
        public readonly List<Guid> Order = new List<Guid>();
        public readonly Dictionary<Guid, StoredObject> Objects = new Dictionary<Guid, StoredObject>();
        public readonly ProjectStructure Structure = new ProjectStructure();

        public string Path
        {
            get { return _stPath; }
            set
            {
                bool bChanged = _stPath != null && _stPath != value;
                _stPath = value;
                if (bChanged)
                    PathChanged?.Invoke(this);
            }
        }

        public event ProjectEventHandler PathChanged;

        public void Save()
        {
            HostServices.ObjectManager.SaveProject(this, HostServices.LocalPath(Path));
        }

        public void Close()
        {
            HostServices.ObjectManager.CloseProject(Handle);
        }
    }

    class ProjectStructure : IProjectStructure
    {
        public event EventHandler<PSChangedEventArgs> Changed;

        internal void Raise(PSChangeAction action, StoredObject so)
        {
            Changed?.Invoke(this, new PSChangedEventArgs(new IPSChange[] { new PSChange(action, so) }));
        }

        private class PSChange : IPSChange, IPSNode
        {
            private readonly StoredObject _so;
            public PSChange(PSChangeAction action, StoredObject so) { Action = action; _so = so; }
            public PSChangeAction Action { get; }
            public IPSNode AffectedNode { get { return this; } }
            public Type ObjectType { get { return _so.Object.GetType(); } }
            public object GetObject(bool bToModify) { return _so.Object; }
        }
    }

    class MetaObject : IMetaObject
    {
        private readonly ProjectData _project;
        private readonly StoredObject _so;

        public MetaObject(ProjectData project, StoredObject so, object obj, List<IObjectProperty> properties, bool bToModify)
        {
            _project = project;
            _so = so;
            RawObject = obj;
            Properties = properties;
            IsToModify = bToModify;
        }

        public object RawObject { get; }
        public List<IObjectProperty> Properties { get; }
        public int ProjectHandle { get { return _project.Handle; } }
        public Guid ObjectGuid { get { return _so.Guid; } }
        public Guid ParentObjectGuid { get { return _so.Parent; } }
        public string Name { get { return _so.Name; } }
        public Type ObjectType { get { return RawObject.GetType(); } }
        public Guid[] SubObjectGuids { get { return _so.Children.ToArray(); } }
        public IObject Object { get { return RawObject as IObject; } }
        public bool IsToModify { get; }

        public IObjectProperty GetProperty(Guid typeGuid)
        {
            return Properties.FirstOrDefault(p => Core.Components.TypeGuidAttribute.Of(p.GetType()) == typeGuid);
        }

        public void AddProperty(IObjectProperty property)
        {
            Properties.RemoveAll(p => p.GetType() == property.GetType());
            Properties.Add(property);
        }
    }

    class PastedObject : IPastedObject
    {
        public PastedObject(Guid guid, object obj) { ObjectGuid = guid; Object = obj; }
        public Guid ObjectGuid { get; set; }
        public object Object { get; }
    }

    class ObjectManager : IObjectManager8, ISVInterceptionProvider2, IProjectManager
    {
        private readonly Dictionary<int, ProjectData> _projects = new Dictionary<int, ProjectData>();
        private int _nNextHandle;

        public event ObjectEventHandler ObjectLoaded;
        public event EventHandler<ObjectAddingEventArgs> ObjectAdding;
        public event ObjectEventHandler ObjectAdded;
        public event EventHandler<ObjectCancelEventArgs> ObjectRemoving;
        public event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
        public event EventHandler<ObjectModifiedEventArgs> ObjectModified;
        public event EventHandler<ProjectClosedEventArgs> ProjectClosed;
        public event EventHandler<SVNodesCopyingEventArgs> SVNodesCopyingInterception;
        public event EventHandler<SVNodesPastingEventArgs> SVNodesPastingInterception;
        public event ProjectSwitchedEventHandler BeforePrimaryProjectSwitched;
        public event ProjectSwitchedEventHandler PrimaryProjectSwitched;

        #region projects

        public IProject PrimaryProject { get { return _projects.Values.FirstOrDefault(p => p.Primary); } }
        public IProject[] Projects { get { return _projects.Values.ToArray(); } }

        public IProject GetProjectByHandle(int nProjectHandle)
        {
            return FindProject(nProjectHandle);
        }

        internal ProjectData FindProject(int nProjectHandle)
        {
            ProjectData project;
            _projects.TryGetValue(nProjectHandle, out project);
            return project;
        }

        private ProjectData Project(int nProjectHandle)
        {
            ProjectData project = FindProject(nProjectHandle);
            if (project == null)
                throw new InvalidProjectHandleException(nProjectHandle);
            return project;
        }

        /// <summary>Creates an empty project; a primary one replaces the current primary project.</summary>
        public ProjectData CreateProject(string stPath, bool bPrimary)
        {
            var project = new ProjectData { Handle = _nNextHandle++, Path = Path.GetFullPath(HostServices.LocalPath(stPath)) };
            project.Id = Path.GetFileNameWithoutExtension(HostServices.LocalPath(stPath));
            _projects.Add(project.Handle, project);
            if (bPrimary)
                MakePrimary(project);
            return project;
        }

        private void MakePrimary(ProjectData project)
        {
            IProject oldProject = PrimaryProject;
            BeforePrimaryProjectSwitched?.Invoke(oldProject, project);
            foreach (ProjectData other in _projects.Values)
                other.Primary = false;
            project.Primary = true;
            PrimaryProjectSwitched?.Invoke(oldProject, project);
        }

        public IProject OpenProject(string stPath, ProjectAttributes attributes)
        {
            ProjectData project = CreateProject(stPath, false);
            using (FileStream stream = File.OpenRead(HostServices.LocalPath(stPath)))
            {
                var reader = new BinaryArchiveReader();
                reader.Initialize(stream);
                var objects = (ArrayList)reader.Load();
                for (int i = 0; i < objects.Count; i += 5)
                {
                    var so = new StoredObject { Guid = (Guid)objects[i], Parent = (Guid)objects[i + 1], Name = (string)objects[i + 2], Object = objects[i + 3] };
                    so.Properties.AddRange(((ArrayList)objects[i + 4]).Cast<IObjectProperty>());
                    project.Objects.Add(so.Guid, so);
                    project.Order.Add(so.Guid);
                }
            }
            foreach (StoredObject so in project.Objects.Values)
                if (so.Parent != Guid.Empty && project.Objects.ContainsKey(so.Parent))
                    project.Objects[so.Parent].Children.Add(so.Guid);
            if ((attributes & ProjectAttributes.Primary) != 0)
                MakePrimary(project);
            foreach (Guid guid in project.Order.ToList())
            {
                StoredObject so;
                if (!project.Objects.TryGetValue(guid, out so))
                    continue;
                Attach(so.Object, new MetaObject(project, so, so.Object, so.Properties, false));
                (so.Object as GenericObject2)?.AfterDeserialize();
            }
            foreach (Guid guid in project.Order.ToList())
                if (project.Objects.ContainsKey(guid))
                    ObjectLoaded?.Invoke(this, new ObjectEventArgs(project.Handle, guid));
            return project;
        }

        /// <summary>Saving under another path first moves the project there (PathChanged), then writes it.</summary>
        internal void SaveProject(ProjectData project, string stPath, Version storageVersion = null)
        {
            project.Path = Path.GetFullPath(stPath);
            var objects = new ArrayList();
            foreach (Guid guid in project.Order)
            {
                StoredObject so = project.Objects[guid];
                if (so.Object is ITransientObject)
                    continue;
                objects.AddRange(new object[] { so.Guid, so.Parent, so.Name, so.Object, new ArrayList(so.Properties) });
            }
            using (FileStream stream = File.Create(stPath))
            {
                var writer = new BinaryArchiveWriter { StorageVersion = storageVersion };
                writer.Initialize(stream, Encoding.Unicode);
                writer.Save(objects);
            }
        }

        internal void CloseProject(int nProjectHandle)
        {
            ProjectData project = Project(nProjectHandle);
            if (project.Primary)
            {
                BeforePrimaryProjectSwitched?.Invoke(project, null);
                project.Primary = false;
                PrimaryProjectSwitched?.Invoke(project, null);
            }
            _projects.Remove(nProjectHandle);
            ProjectClosed?.Invoke(this, new ProjectClosedEventArgs(nProjectHandle));
        }

        #endregion

        #region objects

        public bool ExistsProject(int nProjectHandle)
        {
            return _projects.ContainsKey(nProjectHandle);
        }

        public bool ExistsObject(int nProjectHandle, Guid objectGuid)
        {
            return Project(nProjectHandle).Objects.ContainsKey(objectGuid);
        }

        public Guid[] GetAllObjects(int nProjectHandle)
        {
            return Project(nProjectHandle).Order.ToArray();
        }

        public Guid[] GetAllObjects(int nProjectHandle, string stName)
        {
            ProjectData project = Project(nProjectHandle);
            return project.Order.Where(g => project.Objects[g].Name == stName).ToArray();
        }

        internal MetaObject Find(int nProjectHandle, Guid objectGuid)
        {
            ProjectData project = Project(nProjectHandle);
            StoredObject so;
            return project.Objects.TryGetValue(objectGuid, out so) ? new MetaObject(project, so, so.Object, so.Properties, false) : null;
        }

        private StoredObject Stored(int nProjectHandle, Guid objectGuid)
        {
            StoredObject so;
            if (!Project(nProjectHandle).Objects.TryGetValue(objectGuid, out so))
                throw new ArgumentException("No object " + objectGuid + " in project " + nProjectHandle);
            return so;
        }

        public IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid)
        {
            Stored(nProjectHandle, objectGuid);
            return Find(nProjectHandle, objectGuid);
        }

        public IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid)
        {
            Stored(nProjectHandle, objectGuid);
            return Find(nProjectHandle, objectGuid);
        }

        /// <summary>A copy of the object and its properties; SetObject stores it.</summary>
        public IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid)
        {
            StoredObject so = Stored(nProjectHandle, objectGuid);
            object copy = so.Object is ICloneable cloneable ? cloneable.Clone() : so.Object;
            var properties = so.Properties.Select(p => p is ICloneable c ? (IObjectProperty)c.Clone() : p).ToList();
            var mo = new MetaObject(Project(nProjectHandle), so, copy, properties, true);
            Attach(copy, mo);
            return mo;
        }

        public bool IsObjectToModify(IMetaObject mo)
        {
            return mo != null && mo.IsToModify;
        }

        public void SetObject(IMetaObject mo)
        {
            SetObject(mo, true, null);
        }

        public void SetObject(IMetaObject mo, bool bCommit)
        {
            SetObject(mo, bCommit, null);
        }

        public void SetObject(IMetaObject mo, bool bCommit, object editor)
        {
            var meta = (MetaObject)mo;
            if (!meta.IsToModify)
                throw new InvalidOperationException("The object was not fetched to modify.");
            StoredObject so = Stored(mo.ProjectHandle, mo.ObjectGuid);
            so.Object = meta.RawObject;
            so.Properties = meta.Properties;
            Attach(so.Object, Find(mo.ProjectHandle, mo.ObjectGuid));
            ObjectModified?.Invoke(this, new ObjectModifiedEventArgs(mo.ProjectHandle, mo.ObjectGuid));
        }

        public Guid AddObject(int nProjectHandle, Guid parentGuid, Guid objectGuid, IObject obj, string stName, int nIndex)
        {
            return AddObject(nProjectHandle, parentGuid, objectGuid, (object)obj, stName, null);
        }

        internal Guid AddObject(int nProjectHandle, Guid parentGuid, Guid objectGuid, object obj, string stName, IPastedObject pasted)
        {
            ProjectData project = Project(nProjectHandle);
            // A GUID that the project holds is refused; only a pasted copy gets a new one.
            if (pasted == null && project.Objects.ContainsKey(objectGuid))
                throw new InvalidOperationException("The project already holds an object " + objectGuid + ".");
            if (objectGuid == Guid.Empty || project.Objects.ContainsKey(objectGuid))
                objectGuid = Guid.NewGuid();
            var adding = pasted != null || obj is IObject
                ? new ObjectAddingEventArgs2(nProjectHandle, objectGuid, obj as IObject, pasted)
                : null;
            if (adding != null)
            {
                ObjectAdding?.Invoke(this, adding);
                if (adding.CancelException != null)
                    throw adding.CancelException;
            }
            var so = new StoredObject { Guid = objectGuid, Parent = parentGuid, Name = stName, Object = obj };
            project.Objects.Add(objectGuid, so);
            project.Order.Add(objectGuid);
            if (parentGuid != Guid.Empty)
                Stored(nProjectHandle, parentGuid).Children.Add(objectGuid);
            Attach(obj, Find(nProjectHandle, objectGuid));
            ObjectAdded?.Invoke(this, new ObjectEventArgs(nProjectHandle, objectGuid));
            project.Structure.Raise(PSChangeAction.Add, so);
            return objectGuid;
        }

        public void RemoveObject(int nProjectHandle, Guid objectGuid)
        {
            StoredObject so = Stored(nProjectHandle, objectGuid);
            var removing = new ObjectCancelEventArgs(nProjectHandle, objectGuid);
            ObjectRemoving?.Invoke(this, removing);
            if (removing.CancelException != null)
                throw removing.CancelException;
            foreach (Guid child in so.Children.ToList())
                RemoveObject(nProjectHandle, child);
            MetaObject mo = Find(nProjectHandle, objectGuid);
            ProjectData project = Project(nProjectHandle);
            project.Structure.Raise(PSChangeAction.Delete, so);
            project.Objects.Remove(objectGuid);
            project.Order.Remove(objectGuid);
            if (so.Parent != Guid.Empty && project.Objects.ContainsKey(so.Parent))
                project.Objects[so.Parent].Children.Remove(objectGuid);
            ObjectRemoved?.Invoke(this, new ObjectRemovedEventArgs(mo));
        }

        public void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName)
        {
            Stored(nProjectHandle, objectGuid).Name = stNewName;
            ObjectModified?.Invoke(this, new ObjectModifiedEventArgs(nProjectHandle, objectGuid));
        }

        public string GetFullName(int nProjectHandle, Guid objectGuid)
        {
            StoredObject so = Stored(nProjectHandle, objectGuid);
            return so.Parent == Guid.Empty ? so.Name : GetFullName(nProjectHandle, so.Parent) + "." + so.Name;
        }

        public IProjectStructure GetProjectStructure(int nProjectHandle)
        {
            return Project(nProjectHandle).Structure;
        }

        /// <summary>
        /// Copies an object of another project into this one, with the objects that the copy
        /// interception adds; pasted objects may be dropped by the paste interception. An object that
        /// offers a merger is merged into an existing one of the same type instead (the objects the
        /// copy interception added are still pasted).
        /// </summary>
        public Guid Import(int nSourceHandle, Guid sourceGuid, int nTargetHandle)
        {
            var toCopy = new List<Guid> { sourceGuid };
            SVNodesCopyingInterception?.Invoke(this, new SVNodesCopyingEventArgs(nSourceHandle, toCopy));
            StoredObject source = Stored(nSourceHandle, sourceGuid);
            Guid result = Guid.Empty;
            if (source.Object is IMergeableObject)
            {
                foreach (Guid guid in GetAllObjects(nTargetHandle))
                {
                    StoredObject target = Stored(nTargetHandle, guid);
                    IObjectMerger merger = target.Object.GetType() == source.Object.GetType() ? ((IMergeableObject)target.Object).CreateMerger((IObject)source.Object) : null;
                    if (merger != null)
                    {
                        merger.Merge((IObject)((ICloneable)source.Object).Clone(), nTargetHandle, guid);
                        toCopy.Remove(sourceGuid);
                        result = guid;
                        break;
                    }
                }
            }
            var pasted = new ArrayList(toCopy.Select(g => new PastedObject(g, ((ICloneable)Stored(nSourceHandle, g).Object).Clone())).ToList());
            SVNodesPastingInterception?.Invoke(this, new SVNodesPastingEventArgs(nTargetHandle, pasted));
            foreach (PastedObject p in pasted)
            {
                StoredObject so = Stored(nSourceHandle, p.ObjectGuid);
                Guid parent = so.Parent != Guid.Empty && ExistsObject(nTargetHandle, so.Parent) ? so.Parent : Guid.Empty;
                Guid added = AddObject(nTargetHandle, parent, p.ObjectGuid, p.Object, so.Name, p);
                if (p.ObjectGuid == sourceGuid)
                    result = added;
            }
            return result;
        }

        /// <summary>Tells a stored object its meta object (every object of the plug-in keeps it in MetaObject).</summary>
        private static void Attach(object obj, IMetaObject mo)
        {
            obj?.GetType().GetProperty("MetaObject")?.SetValue(obj, mo);
        }

        #endregion
    }
}

namespace PELTELOR.ElreVia.Host
{
    static class MetaObjectExtensions
    {
        /// <summary>Hidden objects (embedded files, link settings) are not shown in the project's object list.</summary>
        public static bool RawObjectIsHidden(this IMetaObject mo)
        {
            object obj = ((MetaObject)mo).RawObject;
            return obj is IHiddenObject || obj is Core.External.IEmbeddedFileObject;
        }
    }
}

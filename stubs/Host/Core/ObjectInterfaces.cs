// Stand-in of the environment's object model API: objects, meta objects, factories and the
// object manager's interface and event arguments.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Core.Objects
{
    public interface IObject
    {
        IMetaObject MetaObject { get; set; }
        void AfterDeserialize();
    }

    public interface IEmbeddedObject
    {
    }

    /// <summary>An object kept with a meta object beside its main object, found by its TypeGuid.</summary>
    public interface IObjectProperty
    {
    }

    public interface IHiddenObject
    {
    }

    public interface ITransientObject
    {
    }

    public interface IObjectMerger
    {
        void Merge(IObject sourceObject, int nTargetProjectHandle, Guid targetObjectGuid);
    }

    public interface IMergeableObject
    {
        IObjectMerger CreateMerger(IObject obj);
    }

    public interface IUniqueIdGenerator
    {
        void Reset();
        long GetNext(bool bMarkAsUsed);
        void Use(long nId);
        bool IsUsed(long nId);
        void RestoreFromString(string st);
        string StoreToString();
    }

    public interface IMetaObjectStub
    {
        int ProjectHandle { get; }
        Guid ObjectGuid { get; }
        Guid ParentObjectGuid { get; }
        string Name { get; }
        Type ObjectType { get; }
        Guid[] SubObjectGuids { get; }
    }

    public interface IMetaObject : IMetaObjectStub
    {
        IObject Object { get; }
        bool IsToModify { get; }
        IObjectProperty GetProperty(Guid typeGuid);
        void AddProperty(IObjectProperty property);
    }

    public interface IObjectFactory
    {
        Guid Namespace { get; }
        string Name { get; }
        string Description { get; }
        Icon SmallIcon { get; }
        Icon LargeIcon { get; }
        Control WizardPage { get; }
        Control ObjectNameControl { get; }
        string ObjectBaseName { get; }
        Type ObjectType { get; }
        Type[] EmbeddedObjectTypes { get; }
        IObject Create();
        IObject Create(string[] stBatchArguments);
        void ObjectCreated(int nProjectHandle, Guid guidObject);
        bool AcceptsParentObject(IObject parentObject);
    }

    public interface IPastedObject
    {
        Guid ObjectGuid { get; }
        object Object { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(int nProjectHandle, Guid objectGuid)
        {
            ProjectHandle = nProjectHandle;
            ObjectGuid = objectGuid;
        }
        public int ProjectHandle { get; }
        public Guid ObjectGuid { get; }
    }

    public class ObjectModifiedEventArgs : ObjectEventArgs
    {
        public ObjectModifiedEventArgs(int nProjectHandle, Guid objectGuid) : base(nProjectHandle, objectGuid) { }
    }

    public class ObjectRemovedEventArgs : EventArgs
    {
        public ObjectRemovedEventArgs(IMetaObject mo) { MetaObject = mo; }
        public IMetaObject MetaObject { get; }
    }

    public class ObjectCancelEventArgs : ObjectEventArgs
    {
        public ObjectCancelEventArgs(int nProjectHandle, Guid objectGuid) : base(nProjectHandle, objectGuid) { }
        public Exception CancelException { get; private set; }
        public void Cancel(Exception reason) { CancelException = reason; }
    }

    public class ObjectAddingEventArgs : ObjectCancelEventArgs
    {
        public ObjectAddingEventArgs(int nProjectHandle, Guid objectGuid, IObject obj) : base(nProjectHandle, objectGuid) { Object = obj; }
        public IObject Object { get; }
    }

    public class ObjectAddingEventArgs2 : ObjectAddingEventArgs
    {
        public ObjectAddingEventArgs2(int nProjectHandle, Guid objectGuid, IObject obj, IPastedObject pasted) : base(nProjectHandle, objectGuid, obj) { PastedObject = pasted; }
        public IPastedObject PastedObject { get; }
    }

    public class ProjectClosedEventArgs : EventArgs
    {
        public ProjectClosedEventArgs(int nProjectHandle) { ProjectHandle = nProjectHandle; }
        public int ProjectHandle { get; }
    }

    public class SVNodesCopyingEventArgs : EventArgs
    {
        public SVNodesCopyingEventArgs(int nProjectHandle, IList<Guid> objectsToCopy) { ProjectHandle = nProjectHandle; ObjectsToCopy = objectsToCopy; }
        public int ProjectHandle { get; }
        public IList<Guid> ObjectsToCopy { get; }
    }

    public class SVNodesPastingEventArgs : EventArgs
    {
        public SVNodesPastingEventArgs(int nProjectHandle, System.Collections.IList objectsToPaste) { ProjectHandle = nProjectHandle; ObjectsToPaste = objectsToPaste; }
        public int ProjectHandle { get; }
        public System.Collections.IList ObjectsToPaste { get; }
    }

    public interface ISVInterceptionProvider2
    {
        event EventHandler<SVNodesCopyingEventArgs> SVNodesCopyingInterception;
        event EventHandler<SVNodesPastingEventArgs> SVNodesPastingInterception;
    }

    public enum PSChangeAction { Add, Delete }

    public interface IPSNode
    {
        Type ObjectType { get; }
        object GetObject(bool bToModify);
    }

    public interface IPSChange
    {
        PSChangeAction Action { get; }
        IPSNode AffectedNode { get; }
    }

    public class PSChangedEventArgs : EventArgs
    {
        public PSChangedEventArgs(IPSChange[] changes) { Changes = changes; }
        public IPSChange[] Changes { get; }
    }

    public interface IProjectStructure
    {
        event EventHandler<PSChangedEventArgs> Changed;
    }

    public class InvalidProjectHandleException : ArgumentException
    {
        public InvalidProjectHandleException(int nProjectHandle) : base("Invalid project handle " + nProjectHandle) { }
    }

    public interface IObjectManager8
    {
        event ObjectEventHandler ObjectLoaded;
        event EventHandler<ObjectAddingEventArgs> ObjectAdding;
        event ObjectEventHandler ObjectAdded;
        event EventHandler<ObjectCancelEventArgs> ObjectRemoving;
        event EventHandler<ObjectRemovedEventArgs> ObjectRemoved;
        event EventHandler<ObjectModifiedEventArgs> ObjectModified;
        event EventHandler<ProjectClosedEventArgs> ProjectClosed;

        bool ExistsProject(int nProjectHandle);
        bool ExistsObject(int nProjectHandle, Guid objectGuid);
        Guid[] GetAllObjects(int nProjectHandle);
        Guid[] GetAllObjects(int nProjectHandle, string stName);
        IMetaObjectStub GetMetaObjectStub(int nProjectHandle, Guid objectGuid);
        IMetaObject GetObjectToRead(int nProjectHandle, Guid objectGuid);
        IMetaObject GetObjectToModify(int nProjectHandle, Guid objectGuid);
        bool IsObjectToModify(IMetaObject mo);
        void SetObject(IMetaObject mo);
        void SetObject(IMetaObject mo, bool bCommit);
        void SetObject(IMetaObject mo, bool bCommit, object editor);
        Guid AddObject(int nProjectHandle, Guid parentGuid, Guid objectGuid, IObject obj, string stName, int nIndex);
        void RemoveObject(int nProjectHandle, Guid objectGuid);
        void RenameObject(int nProjectHandle, Guid objectGuid, string stNewName);
        string GetFullName(int nProjectHandle, Guid objectGuid);
        IProjectStructure GetProjectStructure(int nProjectHandle);
    }
}

namespace PELTELOR.ElreVia.Core.Objects
{
    /// <summary>An object that names itself in a namespace; the environment checks a new name with CheckName.</summary>
    public interface IStandaloneObject : IObject
    {
        Guid Namespace { get; }
        bool CheckName(string stName);
        IUniqueIdGenerator UniqueIdGenerator { get; }
    }

    /// <summary>An object that says where in the project structure it may stand.</summary>
    public interface IManagedObject : IObject
    {
        bool AcceptsTopLevel(int nProjectHandle);
        int CheckRelationships(IObject parentObject, IObject[] childObjects);
    }
}

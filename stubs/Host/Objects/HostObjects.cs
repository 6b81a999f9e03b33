// Stand-in of the environment's device and application objects, under which pools can stand;
// plain storable objects with their factories, so that `add Device NAME` and
// `add Application NAME DEVICE` create them.
using System;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Host
{
    [TypeGuid("{C3A1E5F2-8D47-4B6A-9E13-2F5B7D9C0A41}")]
    public class DeviceObject : GenericObject2, IObject, IDeviceObject
    {
        public IMetaObject MetaObject { get; set; }
    }

    [TypeGuid("{D4B2F6A3-9E58-4C7B-8F24-3A6C8E0D1B52}")]
    public class ApplicationObject : GenericObject2, IObject, IApplicationObject
    {
        public IMetaObject MetaObject { get; set; }
    }

    /// <summary>A factory of a host object type: created at the top level or below the parent type it names.</summary>
    abstract class HostObjectFactory<T> : IObjectFactory where T : IObject, new()
    {
        private readonly Type _parentType;

        protected HostObjectFactory(Type parentType) { _parentType = parentType; }

        public Guid Namespace { get { return Guid.Empty; } }
        public string Name { get { return ObjectBaseName; } }
        public string Description { get { return ObjectBaseName; } }
        public Icon SmallIcon { get { return null; } }
        public Icon LargeIcon { get { return null; } }
        public Control WizardPage { get { return null; } }
        public Control ObjectNameControl { get { return null; } }
        public abstract string ObjectBaseName { get; }
        public Type ObjectType { get { return typeof(T); } }
        public Type[] EmbeddedObjectTypes { get { return null; } }
        public IObject Create() { return new T(); }
        public IObject Create(string[] stBatchArguments) { return new T(); }
        public void ObjectCreated(int nProjectHandle, Guid guidObject) { }

        public bool AcceptsParentObject(IObject parentObject)
        {
            return parentObject == null ? _parentType == null : _parentType != null && _parentType.IsInstanceOfType(parentObject);
        }
    }

    [TypeGuid("{E5C3A7B4-0F69-4D8C-9A35-4B7D9F1E2C63}")]
    class DeviceObjectFactory : HostObjectFactory<DeviceObject>
    {
        public DeviceObjectFactory() : base(null) { }
        public override string ObjectBaseName { get { return "Device"; } }
    }

    [TypeGuid("{F6D4B8C5-1A7B-4E9D-8B46-5C8E0A2F3D74}")]
    class ApplicationObjectFactory : HostObjectFactory<ApplicationObject>
    {
        public ApplicationObjectFactory() : base(typeof(IDeviceObject)) { }
        public override string ObjectBaseName { get { return "Application"; } }
    }
}

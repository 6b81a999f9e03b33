// Stand-in of the environment's component and storage attributes that the plug-in puts on its classes.
using System;
using System.Reflection;

namespace PELTELOR.ElreVia.Core.Components
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct | AttributeTargets.Enum)]
    public sealed class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }
        public Guid Guid { get; }

        public static Guid Of(Type type)
        {
            var attr = (TypeGuidAttribute)GetCustomAttribute(type, typeof(TypeGuidAttribute), false);
            return attr != null ? attr.Guid : Guid.Empty;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public sealed class StorageVersionAttribute : Attribute
    {
        public StorageVersionAttribute(string stVersions) { Versions = stVersions; }
        public string Versions { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class StorageDefaultValueAttribute : Attribute
    {
        public StorageDefaultValueAttribute(object value) { Value = value; }
        public object Value { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SystemInterfaceAttribute : Attribute
    {
        public SystemInterfaceAttribute(string stName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class PlugInGuidAttribute : Attribute
    {
        public PlugInGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }
        public Guid Guid { get; }

        public static PlugInGuidAttribute FromAssembly(Assembly assembly)
        {
            return (PlugInGuidAttribute)GetCustomAttribute(assembly, typeof(PlugInGuidAttribute));
        }
    }
}

namespace PELTELOR.ElreVia.Core.Objects
{
    public enum DuplicationMethod { ValueCopy, Copy, Reference, Deep, SkipCreation }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultSerializationAttribute : Attribute
    {
        public DefaultSerializationAttribute(string stKey) { Key = stKey; }
        public string Key { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultDuplicationAttribute : Attribute
    {
        public DefaultDuplicationAttribute(DuplicationMethod method) { Method = method; }
        public DuplicationMethod Method { get; }
    }
}

namespace PELTELOR.ElreVia.Core.OnlineHelp
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class AssociatedOnlineHelpTopicAttribute : Attribute
    {
        public AssociatedOnlineHelpTopicAttribute(string stTopic) { }
    }
}

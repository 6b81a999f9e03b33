// Stand-in of the environment's component registry and dependency injection: loads plug-in
// assemblies, finds classes by [TypeGuid] and by interface, creates the [SystemInterface] classes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core.ComponentModel;

namespace PELTELOR.ElreVia.Core.Components
{
    public interface ISystemInstanceRequiresInitialization
    {
        void OnAllSystemInstancesAvailable();
    }

    public class ComponentManager
    {
        public static readonly ComponentManager Singleton = new ComponentManager();

        private readonly List<Type> _types = new List<Type>();
        private readonly Dictionary<Guid, Type> _typesByGuid = new Dictionary<Guid, Type>();
        private readonly List<object> _systemInstances = new List<object>();

        public string CommonFolder
        {
            // CodeBase is where Host.exe was loaded from, also when a test runner shadow-copies it.
            get { return Path.GetDirectoryName(new Uri(typeof(ComponentManager).Assembly.CodeBase).LocalPath); }
        }

        public string Common32Folder
        {
            get { return CommonFolder; }
        }

        public IEnumerable<object> SystemInstances
        {
            get { return _systemInstances; }
        }

        public void Register(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                Guid guid = TypeGuidAttribute.Of(type);
                if (guid == Guid.Empty)
                    continue;
                if (_typesByGuid.ContainsKey(guid))
                    throw new InvalidOperationException("Duplicate TypeGuid " + guid + " on " + type.FullName + " and " + _typesByGuid[guid].FullName);
                _typesByGuid[guid] = type;
                _types.Add(type);
            }
        }

        /// <summary>Registers the assemblies, creates each [SystemInterface] class once, then initializes them.</summary>
        public void Start(IEnumerable<Assembly> assemblies)
        {
            foreach (Assembly assembly in assemblies)
                Register(assembly);
            foreach (Type type in _types.Where(t => t.IsDefined(typeof(SystemInterfaceAttribute), false)).ToList())
            {
                try { _systemInstances.Add(Activator.CreateInstance(type, true)); }
                catch (Exception ex) { Host.HostServices.Report(type.Name, ex); }
            }
            foreach (ISystemInstanceRequiresInitialization instance in _systemInstances.OfType<ISystemInstanceRequiresInitialization>())
            {
                try { instance.OnAllSystemInstancesAvailable(); }
                catch (Exception ex) { Host.HostServices.Report(instance.GetType().Name, ex); }
            }
        }

        public Type GetType(Guid typeGuid)
        {
            Type type;
            _typesByGuid.TryGetValue(typeGuid, out type);
            return type;
        }

        public object CreateInstance(Guid typeGuid)
        {
            Type type = GetType(typeGuid);
            if (type == null)
                throw new ArgumentException("No component with TypeGuid " + typeGuid);
            return Activator.CreateInstance(type, true);
        }

        /// <summary>The registered, creatable classes that implement or derive from the given type.</summary>
        public IEnumerable<Type> FindTypes(Type itfType)
        {
            return _types.Where(t => itfType.IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
        }

        public IEnumerable<T> CreateAll<T>()
        {
            return FindTypes(typeof(T)).Select(t => (T)Activator.CreateInstance(t, true));
        }
    }
}

namespace PELTELOR.ElreVia.Core.ComponentModel
{
    public interface IDependencyInjectable
    {
        void InjectionComplete();
    }

    public interface ISingleInstanceProvider<T>
    {
        T Create();
    }

    public interface ISharedSingleInstanceProvider<T>
    {
        T Value { get; }
    }

    public interface IWinFormWrapperProxy
    {
        Form WinForm { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectSingleInstanceAttribute : Attribute
    {
        public bool Shared { get; set; }
        public bool Optional { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InjectFrameFormAttribute : Attribute
    {
    }
}

namespace PELTELOR.ElreVia.ComponentModel
{
    using PELTELOR.ElreVia.Core.Components;

    /// <summary>
    /// Fills [InjectSingleInstance] and [InjectFrameForm] properties with providers. A shared provider
    /// hands out the host's service registered for the type; a single-instance provider creates a new
    /// object of the registered class that implements the type (the plug-in's own classes included).
    /// </summary>
    public class ComponentModel
    {
        public static readonly ComponentModel Singleton = new ComponentModel();

        private readonly Dictionary<Type, Func<object>> _services = new Dictionary<Type, Func<object>>();

        public void RegisterService(Type type, Func<object> factory)
        {
            _services[type] = factory;
        }

        public void InjectDependencies(object target, Type type)
        {
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var inject = (InjectSingleInstanceAttribute)Attribute.GetCustomAttribute(property, typeof(InjectSingleInstanceAttribute));
                if (inject != null)
                {
                    Type itf = property.PropertyType.GetGenericArguments()[0];
                    object provider = CreateProvider(itf, inject.Shared);
                    if (provider == null && !inject.Optional)
                        throw new InvalidOperationException("Nothing provides " + itf.FullName);
                    property.SetValue(target, provider);
                }
                else if (Attribute.IsDefined(property, typeof(InjectFrameFormAttribute)))
                {
                    property.SetValue(target, new FrameFormProxy());
                }
            }
            (target as IDependencyInjectable)?.InjectionComplete();
        }

        private object CreateProvider(Type itf, bool bShared)
        {
            Func<object> factory;
            if (!_services.TryGetValue(itf, out factory))
            {
                Type impl = ComponentManager.Singleton.FindTypes(itf).FirstOrDefault();
                if (impl == null)
                    return null;
                factory = () => Activator.CreateInstance(impl, true);
            }
            Type providerType = (bShared ? typeof(SharedProvider<>) : typeof(Provider<>)).MakeGenericType(itf);
            return Activator.CreateInstance(providerType, factory);
        }

        private class Provider<T> : ISingleInstanceProvider<T>
        {
            private readonly Func<object> _factory;
            public Provider(Func<object> factory) { _factory = factory; }
            public T Create() { return (T)_factory(); }
        }

        private class SharedProvider<T> : ISharedSingleInstanceProvider<T>
        {
            private readonly Func<object> _factory;
            public SharedProvider(Func<object> factory) { _factory = factory; }
            public T Value { get { return (T)_factory(); } }
        }

        private class FrameFormProxy : IWinFormWrapperProxy
        {
            public Form WinForm { get { return Host.HostServices.MainForm; } }
        }
    }
}

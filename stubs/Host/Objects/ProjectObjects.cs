// Stand-in of the environment's text list, project information and library manager objects:
// plain storable objects with their factories, so that `add TextList NAME`,
// `add ProjectInformation NAME` and `add LibraryManager NAME [APPLICATION]` create them; the
// `lib-item` action fills a library manager with items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.LibManObject;
using PELTELOR.ElreVia.ProjectInfoObject;
using PELTELOR.ElreVia.TextList;

namespace PELTELOR.ElreVia.Host
{
    [TypeGuid("{17CBBF63-9069-4C1B-9974-12881B07C734}")]
    public class TextListObject : GenericObject2, IObject, ITextListObject
    {
        public IMetaObject MetaObject { get; set; }
    }

    /// <summary>The project's named values; the object stands under the fixed guid by which plug-ins find it.</summary>
    [TypeGuid("{4B2987E9-7358-4E97-A5CA-7FD277810328}")]
    public class ProjectInfoObject : GenericObject2, IObject, IProjectInfoObject
    {
        public static readonly Guid ObjectGuid = new Guid("{11C0FC3A-9BCF-4dd8-AC38-EFB93363E521}");

        /// <summary>Key, value, key, value...</summary>
        [DefaultSerialization("Values"), DefaultDuplication(DuplicationMethod.Deep)]
        private ArrayList _values = new ArrayList();

        public IMetaObject MetaObject { get; set; }

        public void PutValue(string stKey, object value)
        {
            int nIndex = _values.IndexOf(stKey);
            if (nIndex >= 0)
                _values[nIndex + 1] = value;
            else
                _values.AddRange(new[] { stKey, value });
            HostServices.Out("project information: " + stKey + " = " + value);
        }

        public object GetValue(string stKey)
        {
            int nIndex = _values.IndexOf(stKey);
            return nIndex >= 0 ? _values[nIndex + 1] : null;
        }
    }

    /// <summary>A library that a library manager item resolves to, by the display name that names its project.</summary>
    class LibraryInfo : ILibraryInfo
    {
        public LibraryInfo(string stDisplayName) { DisplayName = stDisplayName; }
        public string DisplayName { get; }
    }

    /// <summary>A library reference: its namespace, the library it resolves to, and the references it depends on.</summary>
    public abstract class LibManItem : GenericObject2, ILibManItem
    {
        [DefaultSerialization("Namespace"), DefaultDuplication(DuplicationMethod.ValueCopy)]
        private string _stNamespace;
        [DefaultSerialization("Resolution"), DefaultDuplication(DuplicationMethod.ValueCopy)]
        protected string _stResolution;
        [DefaultSerialization("Dependencies"), DefaultDuplication(DuplicationMethod.Deep)]
        private ArrayList _dependencies = new ArrayList();

        internal void Set(string stNamespace, string stResolution)
        {
            _stNamespace = stNamespace;
            _stResolution = stResolution;
        }

        public string Namespace { get { return _stNamespace; } }

        public ILibManItem[] GetDependencies()
        {
            return _dependencies.Cast<ILibManItem>().ToArray();
        }

        internal ArrayList Dependencies { get { return _dependencies; } }
    }

    [TypeGuid("{3388CDF7-B186-4408-BA2B-503DE78BC95A}")]
    public class ManagedLibManItem : LibManItem, IManagedLibManItem
    {
        public ILibraryInfo ManagedLibrary { get { return _stResolution != null ? new LibraryInfo(_stResolution) : null; } }
    }

    [TypeGuid("{43FD852C-C034-4CEF-9198-F0538775D8C3}")]
    public class PlaceholderLibManItem : LibManItem, IPlaceholderLibManItem
    {
        public ILibraryInfo EffectiveResolution { get { return _stResolution != null ? new LibraryInfo(_stResolution) : null; } }
    }

    [TypeGuid("{42F6F351-2837-423C-A17C-38E1CCC37777}")]
    public class LibManObject : GenericObject2, IObject, ILibManObject
    {
        [DefaultSerialization("Items"), DefaultDuplication(DuplicationMethod.Deep)]
        private ArrayList _items = new ArrayList();

        public IMetaObject MetaObject { get; set; }

        /// <summary>The referenced libraries; recursive adds their dependencies, depth first.</summary>
        public ILibManItem[] GetAllLibraries(bool bRecursive)
        {
            var result = new List<ILibManItem>();
            AddItems(result, _items, bRecursive);
            return result.ToArray();
        }

        private static void AddItems(List<ILibManItem> result, ArrayList items, bool bRecursive)
        {
            foreach (LibManItem item in items)
            {
                result.Add(item);
                if (bRecursive)
                    AddItems(result, item.Dependencies, true);
            }
        }

        /// <summary>Adds the item under the items of the namespace path that stand before it (A.B adds B as dependency of A).</summary>
        internal void AddItem(string[] path, LibManItem item)
        {
            ArrayList items = _items;
            for (int i = 0; i < path.Length - 1; i++)
            {
                LibManItem parent = items.Cast<LibManItem>().FirstOrDefault(x => string.Equals(x.Namespace, path[i], StringComparison.OrdinalIgnoreCase));
                if (parent == null)
                    throw new ArgumentException("No library " + string.Join(".", path.Take(i + 1)));
                items = parent.Dependencies;
            }
            items.Add(item);
        }
    }

    [TypeGuid("{718B6FF3-D101-4BFF-9AC9-2B258CE6E10E}")]
    class TextListObjectFactory : HostObjectFactory<TextListObject>
    {
        public TextListObjectFactory() : base(null) { }
        public override string ObjectBaseName { get { return "TextList"; } }
    }

    [TypeGuid("{87DE75D5-B32C-4E0D-A9B8-BF4FA2B86057}")]
    class ProjectInfoObjectFactory : HostObjectFactory<ProjectInfoObject>
    {
        public ProjectInfoObjectFactory() : base(null) { }
        public override string ObjectBaseName { get { return "ProjectInformation"; } }
    }

    /// <summary>A library manager stands at the top level or below an application.</summary>
    [TypeGuid("{DCE5CCCE-9FA5-4B5A-B233-0753013C7788}")]
    class LibManObjectFactory : HostObjectFactory<LibManObject>, IObjectFactory
    {
        public LibManObjectFactory() : base(null) { }
        public override string ObjectBaseName { get { return "LibraryManager"; } }

        public new bool AcceptsParentObject(IObject parentObject)
        {
            return parentObject == null || parentObject is IApplicationObject;
        }
    }
}

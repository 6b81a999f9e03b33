// Stand-in of the environment's services behind the plug-in's injected providers: plain, in
// memory, printing what they are asked to report.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Host
{
    class OptionKey : IOptionKey
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly Dictionary<string, OptionKey> _subKeys = new Dictionary<string, OptionKey>();

        public bool HasValue(string stName, Type type)
        {
            object value;
            return _values.TryGetValue(stName, out value) && value != null && type.IsInstanceOfType(value);
        }

        public object this[string stName]
        {
            get { object value; return _values.TryGetValue(stName, out value) ? value : null; }
            set { _values[stName] = value; }
        }

        public IOptionKey CreateSubKey(string stName)
        {
            OptionKey key;
            if (!_subKeys.TryGetValue(stName, out key))
                _subKeys[stName] = key = new OptionKey();
            return key;
        }
    }

    class OptionStorage : IOptionStorage
    {
        private readonly Dictionary<OptionRoot, OptionKey> _roots = new Dictionary<OptionRoot, OptionKey>();

        public IOptionKey GetRootKey(OptionRoot root)
        {
            OptionKey key;
            if (!_roots.TryGetValue(root, out key))
                _roots[root] = key = new OptionKey();
            return key;
        }
    }

    /// <summary>The message list: every message is kept and printed.</summary>
    class MessageStorage : IMessageStorage, IMessageService, IMessageServiceWithKeys
    {
        public readonly List<string> Lines = new List<string>();

        public void AddMessage(IMessageCategory category, IMessage message)
        {
            string stWhere = "";
            if (message.ObjectGuid != Guid.Empty && HostServices.ObjectManager.ExistsProject(message.ProjectHandle)
                && HostServices.ObjectManager.ExistsObject(message.ProjectHandle, message.ObjectGuid))
                stWhere = " [" + HostServices.ObjectManager.GetFullName(message.ProjectHandle, message.ObjectGuid) + " @" + message.Position + "]";
            Add(message.Severity + " (" + category.Text + ")" + stWhere + ": " + message.Text);
        }

        public void Error(string stMessage)
        {
            Add("Error: " + stMessage);
        }

        public void Error(string stMessage, string stKey)
        {
            Add("Error: " + stMessage);
        }

        public void Add(string stLine)
        {
            Lines.Add(stLine);
            HostServices.Out("message: " + stLine);
        }
    }

    /// <summary>Undo and redo stacks of actions; a compound action undoes its parts in reverse order.</summary>
    class UndoManager : IUndoManager
    {
        private class Compound : IUndoableAction
        {
            public readonly List<IUndoableAction> Actions = new List<IUndoableAction>();
            public string Description { get { return string.Empty; } }
            // A compound reports what its actions report: the last result that is not null.
            public object Undo()
            {
                object result = null;
                for (int i = Actions.Count - 1; i >= 0; i--)
                    result = Actions[i].Undo() ?? result;
                return result;
            }
            public object Redo()
            {
                object result = null;
                foreach (IUndoableAction action in Actions)
                    result = action.Redo() ?? result;
                return result;
            }
            public bool Merge(IUndoableAction action) { return false; }
        }

        private readonly Stack<IUndoableAction> _undo = new Stack<IUndoableAction>();
        private readonly Stack<IUndoableAction> _redo = new Stack<IUndoableAction>();
        private readonly Stack<Compound> _open = new Stack<Compound>();

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        public object Undo()
        {
            IUndoableAction action = _undo.Pop();
            object result = action.Undo();
            _redo.Push(action);
            return result;
        }

        public object Redo()
        {
            IUndoableAction action = _redo.Pop();
            object result = action.Redo();
            _undo.Push(action);
            return result;
        }

        public void AddAction(IUndoableAction action)
        {
            if (_open.Count > 0)
                _open.Peek().Actions.Add(action);
            else if (_undo.Count == 0 || !_undo.Peek().Merge(action))
                _undo.Push(action);
            _redo.Clear();
        }

        public void BeginCompoundAction(string stDescription)
        {
            _open.Push(new Compound());
        }

        public void EndCompoundAction()
        {
            Compound compound = _open.Pop();
            if (compound.Actions.Count > 0)
                AddAction(compound);
        }
    }

    class CompilerVersionManager : ICompilerVersionManager6
    {
        public Version Version = new Version(3, 5, 17, 0);

        public bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nServicePack, int nPatch)
        {
            return Version >= new Version(nMajor, nMinor, nServicePack, nPatch);
        }
    }

    /// <summary>Feature settings set by name ("group/id"); the registered providers are listed by id.</summary>
    class FeatureSettingsManager : IFeatureSettingsManager
    {
        public readonly Dictionary<string, bool> Values = new Dictionary<string, bool>();
        public readonly List<IFeatureSettingProvider> Providers = new List<IFeatureSettingProvider>();

        public bool GetFeatureSettingValue(string stGroup, string stId, bool bDefault)
        {
            bool value;
            if (!Values.TryGetValue(stGroup + "/" + stId, out value))
                value = bDefault;
            IFeatureSettingProvider provider = Provider(stGroup + "/" + stId);
            return provider != null ? provider.HookGet(value) : value;
        }

        /// <summary>The registered provider of a setting "group/id", found by its id.</summary>
        public IFeatureSettingProvider Provider(string stName)
        {
            return Providers.FirstOrDefault(p => p.Id == stName.Substring(stName.IndexOf('/') + 1));
        }

        /// <summary>Sets a value through its provider's hooks.</summary>
        public void Set(string stName, bool bValue)
        {
            IFeatureSettingProvider provider = Provider(stName);
            Values[stName] = provider != null ? provider.HookBeforeSet(bValue) : bValue;
            provider?.HookAfterSet(Values[stName]);
        }
    }

    /// <summary>Target settings set by name for every device of the project; unset settings read as null.</summary>
    class TargetSettings : ITargetSettingsProvider, ITargetSettingsManager
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IRegisteredTargetSetting GetSetting(string stName)
        {
            return new Setting(this, stName);
        }

        private class Setting : IRegisteredTargetSetting
        {
            private readonly TargetSettings _owner;
            public Setting(TargetSettings owner, string stName) { _owner = owner; Name = stName; }
            public string Name { get; }
            public string GetValue(int nProjectHandle, Guid objectGuid)
            {
                string value;
                return _owner.Values.TryGetValue(Name, out value) ? value : null;
            }
        }
    }

    /// <summary>Prints the libraries it is asked to load.</summary>
    class LibraryLoader : ILibraryLoader6
    {
        public void LoadPlaceholderLibrary(string stPlaceholder, string stDefaultResolution, int nProjectHandle, Guid applicationGuid, Guid libManGuid, bool bSystemLibrary)
        {
            string stApp = applicationGuid != Guid.Empty ? HostServices.ObjectManager.GetFullName(nProjectHandle, applicationGuid) : "(project)";
            HostServices.Out("library loader: load " + stPlaceholder + " (" + stDefaultResolution + ") into " + stApp);
        }
    }

    class ResourceManager : IResourceManager
    {
        public Icon GetIcon(Type type, string stName)
        {
            using (Stream stream = type.Assembly.GetManifestResourceStream(stName))
                return stream != null ? new Icon(stream) : null;
        }

        public Bitmap GetBitmap(Type type, string stName)
        {
            using (Stream stream = type.Assembly.GetManifestResourceStream(stName))
                return stream != null ? new Bitmap(stream) : null;
        }
    }

    class OEMCustomization : IOEMCustomization
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public bool HasValue(string stSection, string stKey) { return Values.ContainsKey(stSection + "/" + stKey); }
        public string GetStringValue(string stSection, string stKey) { return Values[stSection + "/" + stKey]; }
    }

    /// <summary>The open editors, by project and object.</summary>
    class EditorManager : IEditorManager
    {
        public readonly List<IEditorView> Views = new List<IEditorView>();
        public IEditorView ActiveView;

        public IEditor[] GetEditors(int nProjectHandle, Guid objectGuid)
        {
            return Views.Select(v => v.Editor).Where(e => e.ProjectHandle == nProjectHandle && e.ObjectGuid == objectGuid).ToArray();
        }
    }

    class CommandManager : ICommandManager2
    {
        public void ExecuteCommand(Guid commandGuid, params string[] arguments)
        {
            HostServices.Out("command manager: execute " + commandGuid.ToString("B") + " " + string.Join(" ", arguments));
        }
    }

    class Engine : IEngine3, IFrame
    {
        public IProjectManager Projects { get { return HostServices.ObjectManager; } }
        public IResourceManager ResourceManager { get; } = new ResourceManager();
        public IMessageService MessageService { get { return HostServices.Messages; } }
        public IFrame Frame { get { return this; } }
        public IEditorManager EditorManager { get { return HostServices.Editors; } }
        public ICommandManager CommandManager { get; } = new CommandManager();
        public IOEMCustomization OEMCustomization { get; } = new OEMCustomization();
        public IFileReferenceManager FileReferenceManager { get; } = new FileReferenceManager();
        public event EngineExitingHandler Exiting;

        public IView ActiveView { get { return HostServices.Editors.ActiveView; } }
        public IView[] OpenViews { get { return HostServices.Editors.Views.ToArray(); } }

        public void DisplayContextMenu(Guid menuGuid, object context, object selection, Control control, Point location)
        {
            HostServices.ShowContextMenu(control, location);
        }

        /// <summary>Tells the plug-ins that the environment exits; a handler that throws is reported.</summary>
        public void RaiseExiting()
        {
            if (Exiting == null)
                return;
            foreach (EngineExitingHandler handler in Exiting.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { HostServices.Report("exit handler " + handler.Method.DeclaringType?.Name, ex); }
            }
        }
    }
}

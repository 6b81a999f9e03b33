// Stand-in of the environment: starts the component registry with the plug-ins, registers the
// services behind the plug-in's injected providers, and reports what happens.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.ComponentModel;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Messages;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.Host
{
    public static class HostServices
    {
        internal static ObjectManager ObjectManager;
        internal static MessageStorage Messages;
        internal static EditorManager Editors;
        internal static Engine Engine;
        internal static OptionStorage Options;
        internal static CompilerVersionManager CompilerVersion;
        internal static FeatureSettingsManager FeatureSettings;
        internal static TargetSettings TargetSettings;
        internal static LanguageModelManager LanguageModels;
        internal static LibraryLoader LibraryLoader;
        internal static readonly Dictionary<Guid, ISystemFolder> SystemFolders = new Dictionary<Guid, ISystemFolder>();
        internal static readonly List<IStandardCommand> Commands = new List<IStandardCommand>();

        /// <summary>Where printed results go (the console; tests may read them).</summary>
        public static TextWriter Output = Console.Out;

        public static Form MainForm { get; internal set; }

        /// <summary>The plug-in assemblies in the PlugIns folder beside Host.exe.</summary>
        public static IEnumerable<Assembly> FindPlugIns()
        {
            string stDir = Path.Combine(ComponentManager.Singleton.CommonFolder, "PlugIns");
            if (!Directory.Exists(stDir))
                return Enumerable.Empty<Assembly>();
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string stFile = Path.Combine(stDir, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(stFile) ? Assembly.LoadFrom(stFile) : null;
            };
            return Directory.GetFiles(stDir, "PELTELOR.ElreVia.*.dll").Select(Assembly.LoadFrom)
                .Where(a => Attribute.IsDefined(a, typeof(PlugInGuidAttribute)));
        }

        /// <summary>Starts the environment with the given plug-in assemblies.</summary>
        public static void Start(IEnumerable<Assembly> plugIns)
        {
            ObjectManager = new ObjectManager();
            Messages = new MessageStorage();
            Editors = new EditorManager();
            Engine = new Engine();
            Options = new OptionStorage();
            CompilerVersion = new CompilerVersionManager();
            FeatureSettings = new FeatureSettingsManager();
            TargetSettings = new TargetSettings();
            LanguageModels = new LanguageModelManager();
            LibraryLoader = new LibraryLoader();

            var model = ComponentModel.ComponentModel.Singleton;
            model.RegisterService(typeof(IObjectManager8), () => ObjectManager);
            model.RegisterService(typeof(IMessageStorage), () => Messages);
            model.RegisterService(typeof(IMessageServiceWithKeys), () => Messages);
            model.RegisterService(typeof(IOptionStorage), () => Options);
            model.RegisterService(typeof(IEngine3), () => Engine);
            model.RegisterService(typeof(ILanguageModelManager), () => LanguageModels);
            model.RegisterService(typeof(ICompilerVersionManager6), () => CompilerVersion);
            model.RegisterService(typeof(IFeatureSettingsManager), () => FeatureSettings);
            model.RegisterService(typeof(ITargetSettingsManager), () => TargetSettings);
            model.RegisterService(typeof(ITargetSettingsProvider), () => TargetSettings);
            model.RegisterService(typeof(ILibraryLoader6), () => LibraryLoader);
            model.RegisterService(typeof(IUndoManager), () => new UndoManager());
            model.RegisterService(typeof(IArchiveWriter), () => new BinaryArchiveWriter());
            model.RegisterService(typeof(IArchiveReader), () => new BinaryArchiveReader());

            ComponentManager.Singleton.Register(typeof(HostServices).Assembly);
            ComponentManager.Singleton.Start(plugIns);
            foreach (ISystemFolder folder in ComponentManager.Singleton.CreateAll<ISystemFolder>())
                SystemFolders[TypeGuidAttribute.Of(folder.GetType())] = folder;
            FeatureSettings.Providers.AddRange(ComponentManager.Singleton.CreateAll<IFeatureSettingProvider>());
            Commands.AddRange(ComponentManager.Singleton.CreateAll<IStandardCommand>());
        }

        public static void Out(string stLine)
        {
            Output.WriteLine(stLine);
        }

        /// <summary>Reports an exception that a plug-in threw; the environment goes on.</summary>
        public static void Report(string stWhere, Exception ex)
        {
            while (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            Out("error in " + stWhere + ": " + ex.GetType().Name + ": " + ex.Message);
            if (Environment.GetEnvironmentVariable("HOST_TRACE") != null)
                Out(ex.ToString());
        }

        /// <summary>A path as this machine reads it: the environment's (Windows) backslashes become separators.</summary>
        public static string LocalPath(string stPath)
        {
            return Path.DirectorySeparatorChar == '/' ? stPath?.Replace('\\', '/') : stPath;
        }

        internal static void ShowContextMenu(Control control, Point location)
        {
            var menu = new ContextMenuStrip();
            foreach (IStandardCommand command in Commands.Where(c => c.IsVisible(true)))
            {
                IStandardCommand cmd = command;
                var item = new ToolStripMenuItem(cmd.Name) { Enabled = cmd.Enabled };
                item.Click += (s, e) => RunCommand(cmd, new string[0]);
                menu.Items.Add(item);
            }
            menu.Show(control, location);
        }

        internal static void RunCommand(IStandardCommand command, string[] arguments)
        {
            try { command.ExecuteBatch(arguments); }
            catch (Exception ex) { Report(string.Join(" ", command.BatchCommand), ex); }
        }
    }
}

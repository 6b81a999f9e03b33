// The stand-in environment's batch actions: `Host.exe PROJECT --do "ACTION ARGS"...` runs each
// action in order and prints its results. Each action is a method marked [HostAction].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.ImagePool;

namespace PELTELOR.ElreVia.Host
{
    [AttributeUsage(AttributeTargets.Method)]
    class HostActionAttribute : Attribute
    {
        public HostActionAttribute(string stName) { Name = stName; }
        public string Name { get; }
    }

    public partial class Actions
    {
        private readonly string _stProjectPath;

        public Actions(string stProjectPath)
        {
            _stProjectPath = stProjectPath;
        }

        /// <summary>Splits an action line into words; "double quotes" keep spaces in a word.</summary>
        public static string[] Split(string stLine)
        {
            return Regex.Matches(stLine, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        /// <summary>Runs one action; an action that fails is reported and returns false.</summary>
        public bool Run(string stLine)
        {
            string[] words = Split(stLine);
            if (words.Length == 0)
                return true;
            MethodInfo method = typeof(Actions).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .FirstOrDefault(m => m.GetCustomAttribute<HostActionAttribute>()?.Name == words[0]);
            if (method == null)
            {
                HostServices.Out("unknown action: " + words[0]);
                return false;
            }
            try
            {
                if (!s_editorInputActions.Contains(words[0]))
                    CommitEditors();
                method.Invoke(this, new object[] { words.Skip(1).ToArray() });
                return true;
            }
            catch (TargetInvocationException ex)
            {
                HostServices.Report(words[0], ex.InnerException);
                return false;
            }
        }

        internal static IProject Primary
        {
            get
            {
                IProject project = HostServices.ObjectManager.PrimaryProject;
                if (project == null)
                    throw new InvalidOperationException("No project is open.");
                return project;
            }
        }

        /// <summary>The object with the full name (Parent.Child), in the primary project.</summary>
        internal static Guid FindObject(string stFullName, IProject project = null)
        {
            project = project ?? Primary;
            Guid guid = HostServices.ObjectManager.GetAllObjects(project.Handle)
                .FirstOrDefault(g => HostServices.ObjectManager.GetFullName(project.Handle, g) == stFullName);
            if (guid == Guid.Empty)
                throw new ArgumentException("No object " + stFullName);
            return guid;
        }

        [HostAction("new")]
        void New(string[] args)
        {
            ProjectData project = HostServices.ObjectManager.CreateProject(_stProjectPath, true);
            HostServices.Out("new project " + project.Path);
        }

        [HostAction("open")]
        void Open(string[] args)
        {
            string stPath = args.Length > 0 ? args[0] : _stProjectPath;
            IProject project = HostServices.ObjectManager.OpenProject(stPath, args.Length > 0 ? ProjectAttributes.None : ProjectAttributes.Primary);
            HostServices.Out("opened " + project.Path + (project.Primary ? "" : " beside the primary project"));
        }

        [HostAction("save")]
        void Save(string[] args)
        {
            var project = (ProjectData)Primary;
            HostServices.ObjectManager.SaveProject(project, args.Length > 0 ? args[0] : HostServices.LocalPath(project.Path));
            HostServices.Out("saved " + project.Path);
        }

        [HostAction("close")]
        void Close(string[] args)
        {
            IProject project = Primary;
            project.Close();
            HostServices.Out("closed " + project.Path);
        }

        [HostAction("list")]
        void List(string[] args)
        {
            foreach (IProject project in HostServices.ObjectManager.Projects)
            {
                HostServices.Out("project " + project.Path + (project.Primary ? " (primary)" : "") + (project.Library ? " (library)" : ""));
                foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(project.Handle))
                {
                    IMetaObject mo = HostServices.ObjectManager.GetObjectToRead(project.Handle, guid);
                    if (mo.Object is IHiddenObject && !(mo.Object is IImagePoolObject))
                        continue;
                    HostServices.Out("  " + HostServices.ObjectManager.GetFullName(project.Handle, guid) + " : " + mo.ObjectType.Name);
                    ListItems(mo);
                }
            }
        }

        /// <summary>Each item of a pool: ID, FileID, how its file is linked, and whether the file is found.</summary>
        private static void ListItems(IMetaObject mo)
        {
            var pool = mo.Object as IImagePoolObject;
            for (int i = 0; pool != null && i < pool.Count; i++)
            {
                IImagePoolItem item = pool[i];
                Core.External.IFileReference fileReference = HostServices.Engine.FileReferenceManager.GetExternalFile(item.FileID, mo.ProjectHandle, false);
                string stLink = fileReference == null ? "no reference" : !fileReference.Embedded ? "linked" : fileReference.Frozen ? "embedded and frozen" : "embedded";
                bool bFound = fileReference != null && (fileReference.Embedded || fileReference.GetAbsolutePath(true) != null);
                HostServices.Out("    " + item.ID + " | " + item.FileID + " | " + stLink + " | " + (bFound ? "found" : "not found"));
            }
        }

        [HostAction("batch")]
        void Batch(string[] args)
        {
            IStandardCommand command = HostServices.Commands.FirstOrDefault(c => c.BatchCommand.Length <= args.Length
                && c.BatchCommand.SequenceEqual(args.Take(c.BatchCommand.Length), StringComparer.OrdinalIgnoreCase));
            if (command == null)
                throw new ArgumentException("No command " + string.Join(" ", args));
            if (!command.Enabled)
                throw new InvalidOperationException("The command " + command.Name + " is disabled.");
            command.ExecuteBatch(args.Skip(command.BatchCommand.Length).ToArray());
            HostServices.Out("ran " + string.Join(" ", command.BatchCommand));
        }

        /// <summary>add FACTORY NAME [PARENT] [ARGS]: FACTORY is the factory's object base name or class name.</summary>
        [HostAction("add")]
        void Add(string[] args)
        {
            IProject project = Primary;
            IObjectFactory factory = ComponentManager.Singleton.CreateAll<IObjectFactory>()
                .FirstOrDefault(f => f.ObjectBaseName == args[0] || f.GetType().Name == args[0]);
            if (factory == null)
                throw new ArgumentException("No factory " + args[0]);
            string stName = args[1];
            var rest = args.Skip(2).ToList();
            Guid parentGuid = Guid.Empty;
            IObject parent = null;
            // The factories' batch arguments are numbers: any other word names the parent object.
            if (rest.Count > 0 && !rest[0].All(char.IsDigit))
            {
                parentGuid = FindObject(rest[0]);
                parent = HostServices.ObjectManager.GetObjectToRead(project.Handle, parentGuid).Object;
                rest.RemoveAt(0);
            }
            if (!factory.AcceptsParentObject(parent))
                throw new InvalidOperationException(factory.Name + " cannot be created " + (parent == null ? "at the top level" : "below " + args[2]) + ".");
            IObject obj = rest.Count > 0 ? factory.Create(rest.ToArray()) : factory.Create();
            if (obj is IManagedObject managed && (parent == null ? !managed.AcceptsTopLevel(project.Handle) : managed.CheckRelationships(parent, new IObject[0]) != 0))
                throw new InvalidOperationException(stName + " cannot be created there.");
            if (obj is IStandaloneObject standalone && !standalone.CheckName(stName))
                throw new InvalidOperationException("'" + stName + "' is not a valid name for " + factory.Name + ".");
            Guid guid = HostServices.ObjectManager.AddObject(project.Handle, parentGuid, obj is ProjectInfoObject ? ProjectInfoObject.ObjectGuid : Guid.NewGuid(), obj, stName, -1);
            factory.ObjectCreated(project.Handle, guid);
            HostServices.Out("added " + HostServices.ObjectManager.GetFullName(project.Handle, guid) + " : " + obj.GetType().Name);
        }

        [HostAction("remove")]
        void Remove(string[] args)
        {
            HostServices.ObjectManager.RemoveObject(Primary.Handle, FindObject(args[0]));
            HostServices.Out("removed " + args[0]);
        }

        /// <summary>set KIND NAME VALUE: KIND is option, target-setting, feature-setting or compiler-version (NAME unused).</summary>
        [HostAction("set")]
        void Set(string[] args)
        {
            string stValue = args.Length > 2 ? args[2] : args[1];
            switch (args[0])
            {
                case "feature-setting":
                    HostServices.FeatureSettings.Set(args[1], bool.Parse(stValue));
                    if (HostServices.FeatureSettings.Provider(args[1]) != null)
                        HostServices.Out("feature setting provider: " + HostServices.FeatureSettings.Provider(args[1]).Name);
                    break;
                case "target-setting":
                    HostServices.TargetSettings.Values[args[1]] = stValue;
                    break;
                case "compiler-version":
                    HostServices.CompilerVersion.Version = new Version(stValue);
                    break;
                case "option":
                    SetOption(args[1], stValue);
                    break;
                default:
                    throw new ArgumentException("Unknown setting kind " + args[0]);
            }
            HostServices.Out("set " + string.Join(" ", args));
        }

        /// <summary>An option NAME is ROOT\SUBKEY\...\VALUENAME (ROOT: User, Project, Packages).</summary>
        private static void SetOption(string stName, string stValue)
        {
            string[] parts = stName.Split('\\', '/');
            IOptionKeyPath(parts)[parts[parts.Length - 1]] = stValue;
        }

        private static Core.Options.IOptionKey IOptionKeyPath(string[] parts)
        {
            var root = (Core.Options.OptionRoot)Enum.Parse(typeof(Core.Options.OptionRoot), parts[0], true);
            Core.Options.IOptionKey key = HostServices.Options.GetRootKey(root);
            for (int i = 1; i < parts.Length - 1; i++)
                key = key.CreateSubKey(parts[i]);
            return key;
        }
    }
}

// The stand-in environment's plain main window: the project's objects, Add/Remove/Open/Properties,
// the Edit menu's standard commands sent to the active editor, the registered commands and the
// message list.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Host
{
    class MainWindow : Form
    {
        /// <summary>The environment's standard commands, by the guids the editors know them by.</summary>
        internal static readonly Dictionary<string, Tuple<Guid, Keys>> StandardCommands = new Dictionary<string, Tuple<Guid, Keys>>
        {
            { "Undo", Tuple.Create(new Guid("{9ECCAF22-3293-4165-943E-88C2C40B4A58}"), Keys.Control | Keys.Z) },
            { "Redo", Tuple.Create(new Guid("{871B29A1-9E9F-47f9-A5CE-D56C40976743}"), Keys.Control | Keys.Y) },
            { "Cut", Tuple.Create(new Guid("{586FB001-60CA-4dd1-A2F9-F9319EE13C95}"), Keys.Control | Keys.X) },
            { "Copy", Tuple.Create(new Guid("{E76B8E0B-9247-41e7-93D5-80FE36AF9449}"), Keys.Control | Keys.C) },
            { "Paste", Tuple.Create(new Guid("{73A7678B-2707-44f6-963B-8A4B3C05A331}"), Keys.Control | Keys.V) },
            { "Delete", Tuple.Create(new Guid("{C5AAECF0-F55A-4864-871E-4584D1CCC9AF}"), Keys.Delete) },
            { "Select All", Tuple.Create(new Guid("{1C36CA5E-E26D-4edc-9AB7-C7D87690C328}"), Keys.Control | Keys.A) },
        };

        private readonly Actions _actions;
        private readonly ListBox _objects = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TabControl _editors = new TabControl { Dock = DockStyle.Fill };
        private readonly ListBox _messages = new ListBox { Dock = DockStyle.Bottom, Height = 90, IntegralHeight = false };
        private readonly ToolStripMenuItem _addMenu = new ToolStripMenuItem("&Add Object");
        private readonly ToolStripMenuItem _editMenu = new ToolStripMenuItem("&Edit");
        private readonly ToolStripMenuItem _commandsMenu = new ToolStripMenuItem("&Commands");

        public MainWindow(Actions actions, string stProject)
        {
            _actions = actions;
            Text = "Host";
            Size = new Size(900, 600);
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&New", null, (s, e) => Act("new"));
            file.DropDownItems.Add("&Open", null, (s, e) => Act("open"));
            file.DropDownItems.Add("&Save", null, (s, e) => Act("save"));
            file.DropDownItems.Add("&Close", null, (s, e) => { CloseEditors(); Act("close"); });
            var obj = new ToolStripMenuItem("&Object");
            obj.DropDownItems.Add(_addMenu);
            obj.DropDownItems.Add("&Remove", null, (s, e) => { if (Selected != null) Act("remove \"" + Selected + "\""); });
            obj.DropDownItems.Add("O&pen", null, (s, e) => OpenEditor());
            obj.DropDownItems.Add("&Properties", null, (s, e) => ShowProperties());
            obj.DropDownOpening += (s, e) => FillAddMenu();
            foreach (var command in StandardCommands)
            {
                var item = new ToolStripMenuItem(command.Key) { ShortcutKeys = command.Value.Item2, Tag = command.Value.Item1 };
                item.Click += (s, e) => ActiveView?.ExecuteStandardCommand((Guid)item.Tag);
                _editMenu.DropDownItems.Add(item);
            }
            _editMenu.DropDownOpening += (s, e) =>
            {
                foreach (ToolStripMenuItem item in _editMenu.DropDownItems)
                    item.Enabled = ActiveView?.CanExecuteStandardCommand((Guid)item.Tag) ?? false;
            };
            _commandsMenu.DropDownOpening += (s, e) => FillCommandsMenu();
            _commandsMenu.DropDownItems.Add("(none)");
            menu.Items.AddRange(new ToolStripItem[] { file, obj, _editMenu, _commandsMenu });
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            split.Panel1.Controls.Add(_objects);
            split.Panel2.Controls.Add(_editors);
            Controls.Add(split);
            Controls.Add(_messages);
            Controls.Add(menu);
            MainMenuStrip = menu;
            Load += (s, e) => split.SplitterDistance = 220;
            _objects.DoubleClick += (s, e) => OpenEditor();
            _editors.SelectedIndexChanged += (s, e) => HostServices.Editors.ActiveView = ActiveView;
            HostServices.Output = new ListWriter(_messages, HostServices.Output);
            if (stProject != null)
                Act(System.IO.File.Exists(HostServices.LocalPath(stProject)) ? "open" : "new");
        }

        private IEditorView ActiveView
        {
            get { return _editors.SelectedTab?.Tag as IEditorView; }
        }

        private string Selected
        {
            get { return _objects.SelectedItem as string; }
        }

        private void Act(string stLine)
        {
            _actions.Run(stLine);
            RefreshObjects();
        }

        internal void RefreshObjects()
        {
            _objects.Items.Clear();
            IProject project = HostServices.ObjectManager.PrimaryProject;
            if (project == null)
                return;
            Text = "Host - " + project.Path;
            foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(project.Handle))
                if (!(HostServices.ObjectManager.GetObjectToRead(project.Handle, guid).RawObjectIsHidden()))
                    _objects.Items.Add(HostServices.ObjectManager.GetFullName(project.Handle, guid));
        }

        private void FillAddMenu()
        {
            _addMenu.DropDownItems.Clear();
            IProject project = HostServices.ObjectManager.PrimaryProject;
            if (project == null)
                return;
            IObject parent = Selected != null ? HostServices.ObjectManager.GetObjectToRead(project.Handle, Actions.FindObject(Selected)).Object : null;
            foreach (IObjectFactory factory in ComponentManager.Singleton.CreateAll<IObjectFactory>())
            {
                if (!factory.AcceptsParentObject(parent))
                    continue;
                IObjectFactory f = factory;
                _addMenu.DropDownItems.Add(f.Name, null, (s, e) =>
                {
                    string stName = f.WizardPage != null ? Prompt(f) : Prompt("Name of the new " + f.Name, f.ObjectBaseName);
                    if (stName != null)
                        Act("add " + f.ObjectBaseName + " \"" + stName + "\"" + (parent != null ? " \"" + Selected + "\"" : ""));
                });
            }
        }

        private void FillCommandsMenu()
        {
            _commandsMenu.DropDownItems.Clear();
            foreach (IStandardCommand command in HostServices.Commands.Where(c => c.IsVisible(false)))
            {
                IStandardCommand cmd = command;
                var item = new ToolStripMenuItem(cmd.Name) { Enabled = cmd.Enabled };
                item.Click += (s, e) => { HostServices.RunCommand(cmd, new string[0]); RefreshObjects(); };
                _commandsMenu.DropDownItems.Add(item);
            }
        }

        /// <summary>Opens the object in the editor of the first factory that accepts its type.</summary>
        internal IEditorView OpenEditor()
        {
            IProject project = HostServices.ObjectManager.PrimaryProject;
            if (project == null || Selected == null)
                return null;
            Guid guid = Actions.FindObject(Selected);
            Type type = HostServices.ObjectManager.GetMetaObjectStub(project.Handle, guid).ObjectType;
            IEditorViewFactory factory = ComponentManager.Singleton.CreateAll<IEditorViewFactory>().FirstOrDefault(f => f.AcceptsObjectType(type, new Type[0]));
            if (factory == null)
                return null;
            IEditorView view = factory.Create();
            view.Editor.SetObject(project.Handle, guid);
            var page = new TabPage(Selected) { Tag = view };
            view.Control.Dock = DockStyle.Fill;
            // The page is shown (and sized) before the editor goes in: the editor sizes its columns when it loads.
            _editors.TabPages.Add(page);
            _editors.SelectedTab = page;
            page.Controls.Add(view.Control);
            view.Editor.Reload();
            HostServices.Editors.Views.Add(view);
            HostServices.Editors.ActiveView = view;
            return view;
        }

        private void CloseEditors()
        {
            foreach (TabPage page in _editors.TabPages.Cast<TabPage>().ToList())
            {
                var view = (IEditorView)page.Tag;
                view.Editor.Save(true);
                HostServices.Editors.Views.Remove(view);
                _editors.TabPages.Remove(page);
                page.Dispose();
            }
            HostServices.Editors.ActiveView = null;
        }

        /// <summary>The properties pages of the selected object in a dialog; OK saves with commit.</summary>
        private void ShowProperties()
        {
            IProject project = HostServices.ObjectManager.PrimaryProject;
            if (project == null || Selected == null)
                return;
            using (var dialog = new PropertiesDialog(project.Handle, Actions.FindObject(Selected)))
                dialog.ShowDialog(this);
        }

        private static string Prompt(string stText, string stDefault)
        {
            using (var form = new Form { Text = stText, Size = new Size(360, 120), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var box = new TextBox { Text = stDefault, Dock = DockStyle.Top };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                form.Controls.Add(box);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                return form.ShowDialog() == DialogResult.OK ? box.Text : null;
            }
        }

        /// <summary>The factory's wizard page; OK, once the page validates, gives the name in its name control.</summary>
        private static string Prompt(IObjectFactory factory)
        {
            using (var form = new Form { Text = "Add " + factory.Name, Size = new Size(420, 220), FormBorderStyle = FormBorderStyle.FixedDialog })
            {
                var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
                ok.Click += (s, e) =>
                {
                    string stMessage = null;
                    Control failedControl = null;
                    if (!(factory.WizardPage is IValidateableControl page) || page.Validate(ref stMessage, ref failedControl))
                        form.DialogResult = DialogResult.OK;
                    else
                    {
                        MessageBox.Show(form, stMessage, form.Text);
                        failedControl?.Focus();
                    }
                };
                factory.ObjectNameControl.Text = factory.ObjectBaseName;
                factory.WizardPage.Dock = DockStyle.Fill;
                form.Controls.Add(factory.WizardPage);
                form.Controls.Add(ok);
                form.AcceptButton = ok;
                bool bOk = form.ShowDialog() == DialogResult.OK;
                // The page is the factory's, shown again by the next Add: the form must not dispose it.
                form.Controls.Remove(factory.WizardPage);
                return bOk ? factory.ObjectNameControl.Text : null;
            }
        }

        private class ListWriter : System.IO.TextWriter
        {
            private readonly ListBox _list;
            private readonly System.IO.TextWriter _next;
            public ListWriter(ListBox list, System.IO.TextWriter next) { _list = list; _next = next; }
            public override System.Text.Encoding Encoding { get { return System.Text.Encoding.UTF8; } }
            public override void WriteLine(string value)
            {
                _next.WriteLine(value);
                _list.Items.Add(value);
                _list.TopIndex = _list.Items.Count - 1;
            }
        }
    }

    /// <summary>The properties pages of one object with OK and Cancel; OK saves the pages and the object with commit.</summary>
    class PropertiesDialog : Form
    {
        private readonly ObjectEditor _editor;
        internal readonly TabControl Tabs = new TabControl { Dock = DockStyle.Fill };

        /// <summary>A page from each properties-view factory that accepts the object's type, titled with the factory's name.</summary>
        public PropertiesDialog(int nProjectHandle, Guid objectGuid)
        {
            Text = "Properties";
            Size = new Size(520, 420);
            _editor = new ObjectEditor(nProjectHandle, objectGuid);
            IMetaObjectStub mos = HostServices.ObjectManager.GetMetaObjectStub(nProjectHandle, objectGuid);
            foreach (IPropertiesEditorViewFactory factory in ComponentManager.Singleton.CreateAll<IPropertiesEditorViewFactory>()
                .Where(f => f.AcceptsObjectType(mos.ObjectType, new Type[0])))
            {
                IPropertiesEditorView view = factory.Create(mos);
                view.Initialize(_editor);
                view.Reload();
                var page = new TabPage(factory.Name) { Tag = view };
                view.Control.Dock = DockStyle.Fill;
                page.Controls.Add(view.Control);
                Tabs.TabPages.Add(page);
            }
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (s, e) => Accept();
            Controls.Add(Tabs);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        /// <summary>OK: each page saves with commit, then the editor stores the object.</summary>
        internal void Accept()
        {
            foreach (TabPage page in Tabs.TabPages)
                ((IPropertiesEditorView)page.Tag).Save(true);
            _editor.Save(true);
        }
    }

    /// <summary>The environment's editor of one object: it reads the stored object and saves a modified copy.</summary>
    public class ObjectEditor : IEditor
    {
        private IMetaObject _mo;

        public ObjectEditor(int nProjectHandle, Guid objectGuid)
        {
            SetObject(nProjectHandle, objectGuid);
        }

        public int ProjectHandle { get; private set; }
        public Guid ObjectGuid { get; private set; }

        public void SetObject(int nProjectHandle, Guid objectGuid)
        {
            ProjectHandle = nProjectHandle;
            ObjectGuid = objectGuid;
            _mo = null;
        }

        public IMetaObject GetObjectToRead()
        {
            return _mo ?? HostServices.ObjectManager.GetObjectToRead(ProjectHandle, ObjectGuid);
        }

        public IMetaObject GetObjectToModify()
        {
            if (_mo == null)
                _mo = HostServices.ObjectManager.GetObjectToModify(ProjectHandle, ObjectGuid);
            return _mo;
        }

        public void Reload()
        {
            _mo = null;
        }

        public void Save(bool bCommit)
        {
            if (_mo != null && bCommit)
                HostServices.ObjectManager.SetObject(_mo, true);
            _mo = null;
        }
    }
}

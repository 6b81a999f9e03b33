// The stand-in environment's batch actions on editors, for what a user does in an open editor:
// open an object's editor (in a window of its own), select rows, edit cells, send the standard
// commands, click a column header, drop files, answer the next modal dialog, close the editors,
// find and replace, tell the editors that a linked file changed, and take a screenshot.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.Host
{
    public partial class Actions
    {
        /// <summary>What a user does inside an open editor, commands included: the environment commits nothing before it.</summary>
        private static readonly HashSet<string> s_editorInputActions = new HashSet<string> { "rows", "select", "edit", "command", "sort", "drop", "dialog", "screenshot", "batch", "close-editors" };
        private static readonly Queue<string[]> s_dialogAnswers = new Queue<string[]>();
        private static Timer s_dialogTimer;

        /// <summary>The open editor view of the object, opened in a window of its own (and made the active view) when none is.</summary>
        internal static IEditorView OpenEditorView(int nProjectHandle, Guid objectGuid)
        {
            IEditorView view = HostServices.Editors.Views.FirstOrDefault(v => v.Editor.ProjectHandle == nProjectHandle && v.Editor.ObjectGuid == objectGuid);
            if (view == null)
            {
                Type type = HostServices.ObjectManager.GetMetaObjectStub(nProjectHandle, objectGuid).ObjectType;
                IEditorViewFactory factory = ComponentManager.Singleton.CreateAll<IEditorViewFactory>().FirstOrDefault(f => f.AcceptsObjectType(type, new Type[0]));
                if (factory == null)
                    throw new InvalidOperationException("No editor accepts " + type.Name);
                view = factory.Create();
                view.Editor.SetObject(nProjectHandle, objectGuid);
                var form = new Form { Text = view.Caption, Size = new Size(720, 400), StartPosition = FormStartPosition.Manual, Location = Point.Empty };
                view.Control.Dock = DockStyle.Fill;
                form.Controls.Add(view.Control);
                form.Show();
                view.Editor.Reload();
                HostServices.Editors.Views.Add(view);
            }
            HostServices.Editors.ActiveView = view;
            Application.DoEvents();
            return view;
        }

        private static IEditorView ActiveEditor
        {
            get { return HostServices.Editors.ActiveView ?? throw new InvalidOperationException("No editor is open."); }
        }

        private static TreeTableView Table(IEditorView view)
        {
            return view.Control.Controls.OfType<TreeTableView>().First();
        }

        /// <summary>
        /// The environment commits what the open editors changed before it runs an action (saves,
        /// lists, runs a command...), then has them read the committed object again.
        /// </summary>
        private static void CommitEditors()
        {
            foreach (IEditorView view in HostServices.Editors.Views)
            {
                IEditor editor = view.Editor;
                if (!HostServices.ObjectManager.ExistsProject(editor.ProjectHandle) || !HostServices.ObjectManager.ExistsObject(editor.ProjectHandle, editor.ObjectGuid)
                    || !editor.GetObjectToRead().IsToModify)
                    continue;
                view.Editor.Save(true);
                view.Editor.Reload();
            }
        }

        /// <summary>Prints the columns and the rows of the active editor as they show.</summary>
        [HostAction("rows")]
        void Rows(string[] args)
        {
            Application.DoEvents();
            TreeTableView table = Table(ActiveEditor);
            HostServices.Out("columns: " + string.Join(" | ", table.Columns.Cast<TreeTableViewColumn>().Select((c, i) => table.Model.UnderlyingModel.Columns[i].Text)));
            foreach (TreeTableViewNode node in table.Nodes)
            {
                string stCells = string.Join(" | ", node.CellValues.Select(v => v is Image image ? "image " + image.Width + "x" + image.Height : v.ToString()));
                HostServices.Out("  " + node.Index + (node.Selected ? "*" : " ") + " " + stCells);
            }
        }

        [HostAction("open-editor")]
        void OpenEditor(string[] args)
        {
            IEditorView view = OpenEditorView(Primary.Handle, FindObject(args[0]));
            HostServices.Out("opened " + view.GetType().Name + " of " + args[0]);
            Rows(args);
        }

        /// <summary>close-editors: commits and closes the open editors.</summary>
        [HostAction("close-editors")]
        void CloseEditors(string[] args)
        {
            foreach (IEditorView view in HostServices.Editors.Views.ToList())
            {
                if (HostServices.ObjectManager.ExistsProject(view.Editor.ProjectHandle))
                    view.Editor.Save(true);
                HostServices.Editors.Views.Remove(view);
                (view.Control.FindForm() ?? view.Control).Dispose();
            }
            HostServices.Editors.ActiveView = null;
            HostServices.Out("closed the editors");
        }

        /// <summary>select ROW...: selects the rows (none: clears the selection) and focuses the first.</summary>
        [HostAction("select")]
        void Select(string[] args)
        {
            TreeTableView table = Table(ActiveEditor);
            table.DeselectAll();
            foreach (string stRow in args)
                table.Nodes[int.Parse(stRow)].Selected = true;
            if (args.Length > 0)
                table.Nodes[int.Parse(args[0])].Focus(0);
            HostServices.Out("selected " + string.Join(" ", args));
        }

        /// <summary>edit ROW COLUMN [TEXT]: begins the cell's edit, types TEXT into it and commits; TEXT "..." clicks the cell's button instead.</summary>
        [HostAction("edit")]
        void Edit(string[] args)
        {
            TreeTableView table = Table(ActiveEditor);
            TreeTableViewNode node = table.Nodes[int.Parse(args[0])];
            int nColumn = int.Parse(args[1]);
            node.BeginEdit(nColumn);
            Control control = table.Controls.Cast<Control>().FirstOrDefault(c => !(c is ScrollBar));
            if (control != null && args.Length > 2)
            {
                List<Control> parts = new[] { control }.Concat(control.Controls.Cast<Control>()).ToList();
                if (args[2] == "...")
                    parts.OfType<Button>().First().PerformClick();
                else
                {
                    parts.OfType<TextBox>().First().Text = args[2];
                    node.EndEdit(nColumn, false);
                }
            }
            HostServices.Out("edited " + args[0] + " " + args[1]);
            Rows(args);
        }

        /// <summary>command NAME: a standard command (Undo, Redo, Cut, Copy, Paste, Delete, "Select All") sent to the active editor, when it can run.</summary>
        [HostAction("command")]
        void StandardCommand(string[] args)
        {
            IEditorView view = ActiveEditor;
            Guid commandGuid = MainWindow.StandardCommands[args[0]].Item1;
            if (!view.CanExecuteStandardCommand(commandGuid))
            {
                HostServices.Out(args[0] + " is disabled");
                return;
            }
            view.ExecuteStandardCommand(commandGuid);
            HostServices.Out("command " + args[0]);
            Rows(args);
        }

        /// <summary>sort COLUMN: a click on the column's header.</summary>
        [HostAction("sort")]
        void Sort(string[] args)
        {
            TreeTableView table = Table(ActiveEditor);
            typeof(TreeTableView).GetMethod("OnColumnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(table, new object[] { new ColumnClickEventArgs(int.Parse(args[0])) });
            HostServices.Out("sorted by column " + args[0]);
            Rows(args);
        }

        /// <summary>drop FILE...: the files dropped onto the active editor's table.</summary>
        [HostAction("drop")]
        void Drop(string[] args)
        {
            TreeTableView table = Table(ActiveEditor);
            var data = new DataObject(DataFormats.FileDrop, args.Select(Path.GetFullPath).ToArray());
            var e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
            MethodInfo raise = typeof(Control).GetMethod("OnDragEnter", BindingFlags.Instance | BindingFlags.NonPublic);
            raise.Invoke(table, new object[] { e });
            if (e.Effect == DragDropEffects.None)
                throw new InvalidOperationException("The editor refuses the drop.");
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(table, new object[] { e });
            HostServices.Out("dropped " + args.Length + " files");
            Rows(args);
        }

        /// <summary>
        /// dialog WORD... ok|cancel: answers the next modal dialog. A word NAME=VALUE sets the dialog's
        /// property NAME, or CONTROL.PROPERTY=VALUE a property of its control; NAME() calls its
        /// method; screenshot=FILE takes a screenshot; ok and cancel click its accept or cancel button.
        /// </summary>
        [HostAction("dialog")]
        void Dialog(string[] args)
        {
            s_dialogAnswers.Enqueue(args);
            if (s_dialogTimer == null)
            {
                s_dialogTimer = new Timer { Interval = 50 };
                s_dialogTimer.Tick += (s, e) => AnswerDialog();
            }
            s_dialogTimer.Start();
            HostServices.Out("next dialog: " + string.Join(" ", args));
        }

        private static void AnswerDialog()
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form == null)
                return;
            string[] answer = s_dialogAnswers.Dequeue();
            if (s_dialogAnswers.Count == 0)
                s_dialogTimer.Stop();
            try
            {
                HostServices.Out("dialog " + form.GetType().Name + " \"" + form.Text + "\"");
                foreach (string stWord in answer)
                {
                    int nEquals = stWord.IndexOf('=');
                    if (stWord == "ok" || stWord == "cancel")
                        ((Button)(stWord == "ok" ? form.AcceptButton : form.CancelButton)).PerformClick();
                    else if (stWord.EndsWith("()"))
                        form.GetType().GetMethod(stWord.Substring(0, stWord.Length - 2)).Invoke(form, null);
                    else if (stWord == "texts")
                        PrintTexts(form);
                    else if (stWord.StartsWith("screenshot="))
                        Screenshot(stWord.Substring(nEquals + 1));
                    else
                        SetProperty(form, stWord.Substring(0, nEquals), stWord.Substring(nEquals + 1));
                }
            }
            catch (Exception ex)
            {
                HostServices.Report("dialog", ex);
                form.DialogResult = DialogResult.Cancel;
            }
        }

        /// <summary>The texts the dialog shows: its labels and buttons, and its check and radio buttons with their state.</summary>
        private static void PrintTexts(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is CheckBox || control is RadioButton)
                    HostServices.Out("  " + control.Name + ": " + control.Text + ((control as CheckBox)?.Checked ?? ((RadioButton)control).Checked ? " (checked)" : "") + (control.Enabled ? "" : " (disabled)"));
                else if ((control is Label || control is Button) && control.Text.Length > 0)
                    HostServices.Out("  " + control.Name + ": " + control.Text + (control.Enabled ? "" : " (disabled)"));
                PrintTexts(control);
            }
        }

        private static void SetProperty(Form form, string stName, string stValue)
        {
            object target = form;
            int nDot = stName.LastIndexOf('.');
            if (nDot > 0)
            {
                target = form.Controls.Find(stName.Substring(0, nDot), true).First();
                stName = stName.Substring(nDot + 1);
            }
            PropertyInfo property = target.GetType().GetProperty(stName);
            Type type = property.PropertyType;
            property.SetValue(target, type.IsEnum ? Enum.Parse(type, stValue) : Convert.ChangeType(stValue, type));
        }

        /// <summary>screenshot FILE: the screen as a PNG.</summary>
        [HostAction("screenshot")]
        void ScreenshotAction(string[] args)
        {
            Screenshot(args[0]);
        }

        private static void Screenshot(string stPath)
        {
            foreach (Form form in Application.OpenForms)
                form.Refresh();
            Application.DoEvents();
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                bitmap.Save(stPath, ImageFormat.Png);
            }
            HostServices.Out("screenshot " + stPath);
        }

        /// <summary>Every occurrence of the text in the objects of the primary project: (object, position, length).</summary>
        private static List<Tuple<Guid, long, int>> FindAll(string stText)
        {
            var found = new List<Tuple<Guid, long, int>>();
            IProject project = Primary;
            foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(project.Handle))
            {
                var obj = HostServices.ObjectManager.GetObjectToRead(project.Handle, guid).Object as IFindReplaceObject;
                long nPosition = 0;
                int nLength = stText.Length;
                string stContent;
                while (obj != null && (stContent = obj.GetContentString(ref nPosition, ref nLength, false)) != null && nLength > 0)
                {
                    for (int i = stContent.IndexOf(stText, StringComparison.Ordinal); i >= 0; i = stContent.IndexOf(stText, i + stText.Length, StringComparison.Ordinal))
                        found.Add(Tuple.Create(guid, nPosition + i, stText.Length));
                    nPosition += nLength;
                    nLength = stText.Length;
                }
            }
            return found;
        }

        /// <summary>find TEXT: lists the matches; an open editor of the first match selects it.</summary>
        [HostAction("find")]
        void Find(string[] args)
        {
            int nHandle = Primary.Handle;
            List<Tuple<Guid, long, int>> found = FindAll(args[0]);
            foreach (var match in found)
            {
                var obj = (IFindReplaceObject)HostServices.ObjectManager.GetObjectToRead(nHandle, match.Item1).Object;
                HostServices.Out("found \"" + args[0] + "\" in " + HostServices.ObjectManager.GetFullName(nHandle, match.Item1) + ": " + obj.GetPositionText(match.Item2) + ", offset " + (match.Item2 & 0xFFFF));
            }
            HostServices.Out(found.Count + " found");
            IEditorView view = found.Count > 0 ? HostServices.Editors.Views.FirstOrDefault(v => v.Editor.ProjectHandle == nHandle && v.Editor.ObjectGuid == found[0].Item1) : null;
            if (view is IEditorBasedFindReplace findReplace)
            {
                findReplace.Select(found[0].Item2, found[0].Item3);
                long nPosition;
                int nLength;
                findReplace.GetSelection(out nPosition, out nLength);
                HostServices.Out("selected position " + nPosition + " length " + nLength + (nPosition == found[0].Item2 && nLength == found[0].Item3 ? " (the first match)" : ""));
            }
        }

        /// <summary>replace TEXT WITH: replaces every match through the editor of its object (opened when it is not).</summary>
        [HostAction("replace")]
        void Replace(string[] args)
        {
            int nHandle = Primary.Handle;
            List<Tuple<Guid, long, int>> found = FindAll(args[0]);
            int nReplaced = 0;
            // From the last match back, so that a replacement does not move the matches before it.
            for (int i = found.Count - 1; i >= 0; i--)
            {
                var findReplace = (IEditorBasedFindReplace)OpenEditorView(nHandle, found[i].Item1);
                if (findReplace.UndoableReplace(found[i].Item2, found[i].Item3, args[1]))
                    nReplaced++;
            }
            HostServices.Out("replaced " + nReplaced + " of " + found.Count);
        }

        /// <summary>file-changed FILE: tells the file references of the pools' items that name the file that it changed on disk.</summary>
        [HostAction("file-changed")]
        void FileChanged(string[] args)
        {
            IProject project = Primary;
            var manager = (FileReferenceManager)HostServices.Engine.FileReferenceManager;
            string stPath = Path.GetFullPath(args[0]);
            var notified = new HashSet<string>();
            foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(project.Handle))
            {
                var pool = HostServices.ObjectManager.GetObjectToRead(project.Handle, guid).Object as ImagePool.IImagePoolObject;
                for (int i = 0; pool != null && i < pool.Count; i++)
                {
                    IFileReference reference = manager.GetExternalFile(pool[i].FileID, project.Handle, false);
                    if (reference != null && reference.GetAbsolutePath(true) == stPath && notified.Add(reference.FileId))
                        manager.NotifyFileChanged(reference);
                }
            }
            Application.DoEvents();
            HostServices.Out("file changed: " + args[0] + " (" + notified.Count + " references)");
        }

        /// <summary>image-colors [RRGGBB...]: the colours the target's images may use (none: any).</summary>
        [HostAction("image-colors")]
        void ImageColors(string[] args)
        {
            TargetConstraintImageRestrictionsProvider.SupportedColors.Clear();
            TargetConstraintImageRestrictionsProvider.SupportedColors.AddRange(args.Select(a => Convert.ToUInt32(a, 16)));
            HostServices.Out("image colors " + string.Join(" ", args));
        }
    }
}

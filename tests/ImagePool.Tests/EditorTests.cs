/*
 * Opens the image pool editor through the shared engine (SvgTests.Engine) and TestHost commands.
 * It checks columns and widths, the entry row, dropped files, the link type dialog, undoable edit
 * commands and sort, insert, file lists, find and replace, and reactions to changed files. Table
 * finds the editor's grid in the active view, and LastRows reads the IDs from the last row block
 * printed. Every test's first command is close-editors, and most end by closing editors and the
 * project. Dialog answers are given in a "dialog ..." command ahead of the edit that opens the
 * dialog.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>The image pool editor as the host opens it (editor factory, SetObject, in a window), driven by the host's editor actions.</summary>
    public class EditorTests
    {
        internal static TreeTableView Table
        {
            // Searches only the direct children of the active view. Single throws when there is no
            // TreeTableView there or more than one.
            get { return ((Control)SvgTests.Engine.Frame.ActiveView).Controls.OfType<TreeTableView>().Single(); }
        }

        internal static string Png(TestHost host, string stName, int nWidth, int nHeight, Color color)
        {
            // Delegates to RleTests.Picture with a pixel function that gives the same color
            // everywhere; the result is used as the file's path.
            return RleTests.Picture(host, stName, nWidth, nHeight, (x, y) => color);
        }

        /// <summary>The IDs of the rows the editor printed last, top to bottom.</summary>
        private static string[] LastRows(string output)
        {
            // If no "columns:" header was printed, LastIndexOf gives -1 and Substring throws. The
            // regex matches each line of two spaces, a row number and an optional '*', and
            // captures the text up to the first " |", trimmed. "  0* red | ..." gives "red", and
            // the empty entry row gives "".
            string block = output.Substring(output.LastIndexOf("columns:"));
            return Regex.Matches(block, @"^  \d+\*? (.*?) \|", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
        }

        /// <summary>A new project with the pool open in its editor, and the files dropped onto it.</summary>
        private static string Open(TestHost host, params string[] files)
        {
            return host.Run("close-editors", "new", "add ImagePool Pool1", "open-editor Pool1", "drop " + string.Join(" ", files));
        }

        [Fact]
        public void OpenShowsRowsAndOneEntryRow_ColumnWidthsKeptPerPool()
        {
            var host = new TestHost();
            string output = Open(host, Png(host, "red.png", 16, 16, Color.Red));
            Assert.Contains("columns: ID | File name | Image | Link type", output);
            // Row 0 shows the ID taken from the file name, the FileID, the image size and the link
            // type column.
            Assert.Matches(@"  0\*? red \| \w+\|red\.png \| image 16x16 \| \w+\|red\.png", output);
            // One item row plus the empty entry row at the end.
            Assert.Equal(new[] { "red", "" }, LastRows(output));
            // The width is set on the live control. Reopening Pool1 brings it back, but Pool2 gets
            // its own width.
            Table.Columns[0].Width = 150;
            host.Run("close-editors", "open-editor Pool1");
            Assert.Equal(150, Table.Columns[0].Width);
            host.Run("close-editors", "add ImagePool Pool2", "open-editor Pool2");
            Assert.NotEqual(150, Table.Columns[0].Width);
            host.Run("close-editors", "close");
        }

        [Fact]
        public void FileCellWithoutAReferenceIsDrawnInRed()
        {
            var host = new TestHost();
            host.Run("close-editors", "new", "add ImagePool Pool1");
            // The item gets a FileID with no file reference behind it.
            Pools.AddItem("Pool1", "gone", "gone.png");
            host.Run("open-editor Pool1");
            using (var bitmap = new Bitmap(Table.Width, Table.Height))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Draws only column 1 of the first node, straight through the column's renderer,
                // into the bitmap.
                Table.Model.UnderlyingModel.Columns[1].Renderer.DrawCell(Table.Nodes[0], 1, g);
                // Walks every pixel by index, with x = i % width and y = i / width; for width 100,
                // i = 250 is (50, 2). It expects at least one strongly red pixel.
                Assert.Contains(Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)), c => c.R > 200 && c.G < 80 && c.B < 80);
            }
            host.Run("close-editors", "close");
        }

        [Fact]
        public void EntryRowAddsItems_IdsUniqueAndWithoutDots()
        {
            var host = new TestHost();
            string red = Png(host, "red.png", 16, 16, Color.Red);
            // On an empty pool the entry row is row 0; typing an ID there creates an item.
            string output = host.Run("close-editors", "new", "add ImagePool Pool1", "open-editor Pool1", "edit 0 0 logo");
            Assert.Equal(new[] { "logo", "" }, LastRows(output));
            // Row 1 is now the entry row; picking a file through its "..." adds an item named
            // after the file.
            output = host.Run("dialog FilePath=" + red + " ok", "edit 1 1 ...");
            Assert.Equal(new[] { "logo", "red", "" }, LastRows(output));
            // Renaming to the existing ID "logo" gives "logo0". "a.b" on the entry row is refused
            // with the message below, so no row is added.
            output = host.Run("edit 1 0 logo", "edit 2 0 a.b", "list", "close-editors", "close");
            Assert.Contains("message: Error: The image ID must not contain a dot.", output);
            Assert.Equal(new[] { "logo", "logo0", "" }, LastRows(output));
            Assert.Matches(@"    logo0 \| \w+\|red\.png \|", output);
            // The first "logo" was created from an ID alone and has no file reference.
            Assert.Contains("    logo |  | no reference", output);
        }

        [Fact]
        public void DroppedFilesFollowTheLastReferenceMode()
        {
            var host = new TestHost();
            Open(host, Png(host, "a.png", 4, 4, Color.Red));
            // The link mode is set once through the dialog on row 0, column 3. The drops that
            // follow, including a file that does not exist, use that mode, until LinkAndEmbed is
            // chosen before d is dropped.
            string output = host.Run("dialog ReferenceMode=Link ok", "edit 0 3",
                "drop " + Png(host, "b.png", 4, 4, Color.Blue) + " " + Png(host, "c.png", 4, 4, Color.Green) + " " + Path.Combine(host.Folder, "missing.png"),
                "dialog ReferenceMode=LinkAndEmbed ok", "edit 0 3", "drop " + Png(host, "d.png", 4, 4, Color.Black), "list", "close-editors", "close");
            Assert.Matches(@"    b \| \w+\|b\.png \| linked \| found", output);
            Assert.Matches(@"    c \| \w+\|c\.png \| linked \| found", output);
            Assert.Matches(@"    d \| \w+\|d\.png \| embedded \| found", output);
            Assert.DoesNotContain("error in drop", output);
            // A dropped path that does not exist still gives an item, without a reference and
            // without an error.
            Assert.Contains("    missing |  | no reference", output);
        }

        [Fact]
        public void LinkTypeDialogAppliesEachModeUndoably_LibraryOnlyEmbeds()
        {
            var host = new TestHost();
            Open(host, Png(host, "red.png", 16, 16, Color.Red));
            string output = host.Run("dialog ReferenceMode=Embed ok", "edit 0 3", "list", "command Undo", "list",
                "dialog ReferenceMode=LinkAndEmbed ok", "edit 0 3", "list", "dialog ReferenceMode=Link ok", "edit 0 3", "list", "close-editors", "close");
            string[] links = Regex.Matches(output, @"red\.png \| (.*?) \| found").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // The four lists in order: Embed is shown as "embedded and frozen", Undo gives back
            // "linked", then LinkAndEmbed gives "embedded" and Link gives "linked".
            Assert.Equal(new[] { "embedded and frozen", "linked", "embedded", "linked" }, links);

            // Creates a new library file; the pool added next lives in it.
            new PELTELOR.ElreVia.Host.Actions(Path.Combine(host.Folder, "lib.library")).Run("new");
            // "dialog texts cancel" prints the dialog's controls with their texts and states and
            // then cancels.
            output = host.Run("add ImagePool Pool1", "open-editor Pool1", "dialog texts cancel", "edit 0 1 ...", "close-editors", "close");
            Assert.Contains("_embedRadioButton: Embed into project (checked)", output);
            Assert.Contains("_linkRadioButton: Remember link (disabled)", output);
            Assert.Contains("_linkAndEmbedRadioButton: Remember link and embed into project (disabled)", output);
            Assert.Contains("_propertiesButton: Properties... (disabled)", output);
        }

        [Fact]
        public void EditCommandsAndSortAreUndoable()
        {
            var host = new TestHost();
            Open(host, Png(host, "a.png", 4, 4, Color.Red), Png(host, "b.png", 4, 4, Color.Blue));
            // Item a is made embedded and b linked; then both rows are copied and pasted.
            string output = host.Run("dialog ReferenceMode=LinkAndEmbed ok", "edit 0 3", "dialog ReferenceMode=Link ok", "edit 1 3",
                "select 0 1", "command Copy", "command Paste");
            // The pasted copies get a 0 suffix because their IDs are taken, and appear above the
            // originals.
            Assert.Equal(new[] { "a0", "b0", "a", "b", "" }, LastRows(output));
            Assert.Equal(new[] { "a", "b", "" }, LastRows(host.Run("command Undo")));
            output = host.Run("command Redo", "list");
            string a = Regex.Match(output, @"    a \| (\w+\|a\.png) \| embedded").Groups[1].Value;
            string a0 = Regex.Match(output, @"    a0 \| (\w+\|a\.png) \| embedded").Groups[1].Value;
            Assert.NotEqual("", a0);
            // The copy of embedded a has a FileID of its own, not a's.
            Assert.NotEqual(a, a0);
            Assert.Matches(@"    b0 \| \w+\|b\.png \| linked", output);
            Assert.Equal(new[] { "" }, LastRows(host.Run("command \"Select All\"", "command Delete")));
            // Undo brings back all four rows; the count leaves out the entry row.
            Assert.Equal(4, LastRows(host.Run("command Undo")).Length - 1);
            Assert.Equal(3, LastRows(host.Run("select 0", "command Cut")).Length - 1);
            Assert.Equal(4, LastRows(host.Run("command Undo")).Length - 1);
            // Sorting the same column twice reverses the order, and Undo returns the earlier
            // order.
            Assert.Equal(new[] { "b0", "b", "a0", "a", "" }, LastRows(host.Run("sort 0")));
            Assert.Equal(new[] { "a", "a0", "b", "b0", "" }, LastRows(host.Run("sort 0")));
            Assert.Equal(new[] { "b0", "b", "a0", "a", "" }, LastRows(host.Run("command Undo")));
            host.Run("close-editors", "close");
        }

        [Fact]
        public void UndoAndRedoAfterAReloadChangeTheEditedItem()
        {
            var host = new TestHost();
            Open(host, Png(host, "a.png", 4, 4, Color.Red), Png(host, "b.png", 4, 4, Color.Blue));
            // The editor renames the second item (b) to Zz and the project is saved before
            // undoing.
            host.Run("sort 0", "edit 0 0 Zz", "save");
            Assert.Equal(new[] { "a", "b", "" }, LastRows(host.Run("command Undo")));
            // Undo and redo after the save act on the same item, b.
            Assert.Equal(new[] { "a", "Zz", "" }, LastRows(host.Run("command Redo")));
            host.Run("close-editors", "close");
        }

        [Fact]
        public void InsertImageNeedsOneSelectedRowAndOpensTheNewRow()
        {
            var host = new TestHost();
            Open(host, Png(host, "a.png", 4, 4, Color.Red), Png(host, "b.png", 4, 4, Color.Blue));
            string output = host.Run("select", "batch imagepool insertimage", "select 0 1", "batch imagepool insertimage");
            // Insert is refused with no row selected and with two rows selected.
            Assert.Equal(2, Regex.Matches(output, "The command Insert Image is disabled").Count);
            output = host.Run("select 1", "batch imagepool insertimage", "rows");
            // The new row, with ID "0", is inserted above the selected row b.
            Assert.Equal(new[] { "a", "0", "b", "" }, LastRows(output));
            Assert.Contains("  1* 0 |", output);
            // The new row is opened for editing: exactly one TextBox sits in the table.
            Assert.Single(Table.Controls.OfType<TextBox>());
            host.Run("close-editors", "close");
        }

        [Fact]
        public void CreateFileListWritesIdAndFileOfEachItemUpperCased()
        {
            var host = new TestHost();
            Open(host, Png(host, "a.png", 4, 4, Color.Red), Png(host, "Sub.png", 4, 4, Color.Blue));
            // NoFile has no file and is missing from the list. Each other item gives one ID=FILE
            // line in upper case, ending in CRLF, in pool order.
            host.Run("edit 2 0 NoFile", "batch imagepool createfilelist", "close-editors", "close");
            Assert.Equal("A=A.PNG\r\nSUB=SUB.PNG\r\n", File.ReadAllText(Path.Combine(host.Folder, "Pool1.cfg")));
        }

        [Fact]
        public void FindListsPositionsAndReplaceGoesThroughTheEditor()
        {
            var host = new TestHost();
            Open(host, Png(host, "logo.png", 4, 4, Color.Red), Png(host, "red.png", 4, 4, Color.Blue));
            string output = host.Run("find logo");
            // "logo" matches both the ID and the file name at offset 0, so there are two hits.
            Assert.Contains("found \"logo\" in Pool1: Image 'logo', ID, offset 0", output);
            Assert.Contains("found \"logo\" in Pool1: Image 'logo', File name, offset 0", output);
            Assert.Contains("2 found", output);
            Assert.Contains("length 4 (the first match)", output);
            Assert.Contains("found \"e\" in Pool1: Image 'red', File name, offset 1", host.Run("find e"));
            output = host.Run("replace logo sign", "list", "command Undo", "list", "close-editors", "close");
            Assert.Contains("replaced 2 of 2", output);
            // After replace, the item reads sign | sign.png. After one Undo, the ID is logo again
            // but the file stays sign.png.
            Assert.Matches(@"    sign \| \w+\|sign\.png \|[^\n]*\n[\s\S]*    logo \| \w+\|sign\.png \|", output);
        }

        [Fact]
        public void ChangedLinkedFileShowsTheNewImage()
        {
            var host = new TestHost();
            string stPath = Png(host, "chg.png", 16, 16, Color.Red);
            // The handler count is taken before the editor opens, so it can be compared after the
            // editor closes.
            int nListeners = PromptUpdateListeners();
            host.Run("close-editors", "new", "add ImagePool Pool1", "open-editor Pool1", "dialog ReferenceMode=Link ok", "edit 0 1 ...", "drop " + stPath);
            IProject project = SvgTests.Engine.Projects.PrimaryProject;
            // The FileID is read from the list output, as the first text of the form word|chg.png.
            string stFileId = Regex.Match(host.Run("list"), @"\w+\|chg\.png").Value;
            IFileReference reference = SvgTests.Engine.FileReferenceManager.GetExternalFile(stFileId, project.Handle, false);
            Assert.False(reference.Embedded);
            // Ask mode, so the new image appears only through the file-changed notification below.
            reference.AutoUpdateMode = AutoUpdateMode.Ask;
            Png(host, "chg.png", 30, 30, Color.Blue);
            // The file on disk is already 30x30, but without a notification the row still shows
            // the old size.
            Assert.Contains("image 16x16", host.Run("rows"));
            Assert.Contains("image 30x30", host.Run("file-changed " + stPath, "rows", "close-editors", "close"));
            // The closed editor no longer listens to file changes.
            Assert.Equal(nListeners, PromptUpdateListeners());
        }

        private static int PromptUpdateListeners()
        {
            // Reads the private FileReferencePromptUpdate event field by reflection. A null field
            // means no handlers, counted as 0.
            var handlers = (System.Delegate)typeof(PELTELOR.ElreVia.Host.FileReferenceManager).GetField("FileReferencePromptUpdate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SvgTests.Engine.FileReferenceManager);
            return handlers == null ? 0 : handlers.GetInvocationList().Length;
        }

        [Fact]
        public void ChangedLinkedAndEmbeddedFileShowsTheNewImageAtOnce()
        {
            var host = new TestHost();
            string stPath = Png(host, "emb.png", 16, 16, Color.Red);
            // LinkAndEmbed with Prompt mode is chosen in the dialog before the file is dropped.
            host.Run("close-editors", "new", "add ImagePool Pool1", "open-editor Pool1", "dialog ReferenceMode=LinkAndEmbed AutoUpdateMode=Prompt ok", "edit 0 1 ...", "drop " + stPath);
            Png(host, "emb.png", 32, 8, Color.Blue);
            // The file-changed notification alone is enough: no answer is given, and the row shows
            // the new 32x8 image.
            Assert.Contains("image 32x8", host.Run("file-changed " + stPath, "rows", "close-editors", "close"));
        }
    }
}

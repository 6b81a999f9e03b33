/*
 * Builds projects with an image pool through text commands, saves them with archive-save, extracts
 * them with archive-extract, and checks both the printed output and the files on disk. Saving is
 * checked against linked, embedded, frozen, deleted and outside-the-folder files. Extraction is
 * checked for relative and absolute placement, and for the skip, cancel and overwrite answers when
 * a target file already exists.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>The images category of the project archive, through archive-save and archive-extract.</summary>
    public class ArchiveTests
    {
        /// <summary>A file in a folder beside the test's project folder.</summary>
        private static string Outside(TestHost host, string stName)
        {
            // The "../<folder name>-ext/" part puts the file in a sibling of the project folder.
            // For a project folder /t/p1 and "abs.png" this gives /t/p1-ext/abs.png. GetFullPath
            // resolves the "..", so callers get an absolute path outside the project.
            return Path.GetFullPath(host.File("../" + Path.GetFileName(host.Folder) + "-ext/" + stName, Pools.Png(Color.Red)));
        }

        [Fact]
        public void SaveStoresImagesButNotFrozenOnesAndReportsUnreadable()
        {
            var host = new TestHost();
            string stAbsolute = Outside(host, "5% a.png");
            string stGone = Outside(host, "gone.png");
            host.File("sub/linked.png", Pools.Png(Color.Blue));
            host.File("emb.png", Pools.Png(Color.Green));
            host.File("frozen.png", Pools.Png(Color.White));
            host.Run("new", "add ImagePool Pool1", "add-image Pool1 Linked sub/linked.png", "add-image Pool1 Emb emb.png embed",
                "add-image Pool1 Frozen frozen.png freeze", "add-image Pool1 Gone \"" + stGone + "\"", "add-image Pool1 Abs \"" + stAbsolute + "\"");
            // Deleted after the item was added, so the item exists but its file is missing when
            // the archive is saved; this is the error checked below.
            File.Delete(stGone);
            string stZip = Path.Combine(host.Folder, "a.zip");
            string output = host.Run("archive-save " + stZip, "close");

            Assert.Contains("Error (Referenced images) [Pool1 @-1]: The image 'Gone' could not be added", output);
            Assert.Contains("stored Referenced images: Linked, sub/linked.png", output);
            Assert.Contains("stored Referenced images: Emb, emb.png", output);
            // The display name is read back from the item id: the '%' in the path survives.
            Assert.Contains("stored Referenced images: Abs, " + stAbsolute, output);
            Assert.DoesNotContain("Frozen,", output);
            // Exactly three stores: Linked, Emb and Abs. Gone fails with the error above, and
            // Frozen is left out.
            Assert.Equal(3, Regex.Matches(output, "stored ").Count);
        }

        [Fact]
        public void ExtractPlacesRelativeAndAbsoluteImagesAsAnswered()
        {
            var host = new TestHost();
            string stAbsolute = Outside(host, "abs.png");
            host.File("sub/linked.png", Pools.Png(Color.Blue));
            // The file lies in the parent of the project folder, so the item's relative path
            // "../out.png" leads outside it.
            host.File("../out.png", Pools.Png(Color.Blue));
            string stZip = Path.Combine(host.Folder, "a.zip");
            host.Run("new", "add ImagePool Pool1", "add-image Pool1 Linked sub/linked.png", "add-image Pool1 Abs " + stAbsolute,
                "add-image Pool1 Out ../out.png", "archive-save " + stZip);

            // Moved beside the project: the FileID is rewritten; a path leaving the folder is stored absolute.
            string stDir = Path.Combine(host.Folder, "x");
            // Extracted into x, a subfolder of the project folder, with the relative answer.
            string output = host.Run("archive-extract " + stZip + " " + stDir + " relative", "list", "close");
            Assert.True(File.Exists(Path.Combine(stDir, "sub", "linked.png")));
            // Abs and Out both land under images/ in the target, while sub/linked.png keeps its
            // own relative place.
            Assert.True(File.Exists(Path.Combine(stDir, "images", "abs.png")));
            Assert.True(File.Exists(Path.Combine(stDir, "images", "out.png")));
            Assert.Contains("extracted Referenced images: Out, " + Path.GetFullPath(Path.Combine(host.Folder, "../out.png")), output);
            // The list shows the rewritten FileIDs pointing into images/, and both files resolve.
            Assert.Matches(@"Abs \| \w+\|images/abs.png \| linked \| found", output);
            Assert.Matches(@"Out \| \w+\|images/out.png \| linked \| found", output);

            // Kept absolute: the existing file is skipped, overwritten, or the extraction cancelled.
            File.WriteAllBytes(stAbsolute, new byte[] { 1 });
            output = host.Run("archive-extract " + stZip + " " + Path.Combine(host.Folder, "y") + " absolute,skip", "list", "close");
            Assert.Contains("skipped Referenced images: Abs", output);
            // With the absolute answer, the reference keeps pointing at the original absolute
            // path.
            Assert.Contains("|" + stAbsolute + " | linked | found", output);
            Assert.Equal(1, new FileInfo(stAbsolute).Length);
            output = host.Run("archive-extract " + stZip + " " + Path.Combine(host.Folder, "z") + " cancel");
            Assert.Contains("cancelled at Referenced images: Abs", output);
            // Nothing after Abs is extracted once the extraction is cancelled, and no project is
            // opened.
            Assert.DoesNotContain("Out,", output);
            Assert.DoesNotContain("opened", output);
            Assert.Equal(1, new FileInfo(stAbsolute).Length);
            host.Run("archive-extract " + stZip + " " + Path.Combine(host.Folder, "y") + " overwrite", "close");
            // The overwrite answer replaces the one-byte file with the archived image.
            Assert.NotEqual(1, new FileInfo(stAbsolute).Length);
        }
    }
}

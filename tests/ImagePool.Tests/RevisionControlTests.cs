/*
 * Checks the hook that keeps an image pool and its embedded image files together when a
 * revision-control selection is verified. The "rcs-verify" action takes an operation, the node
 * being changed and further nodes marked with "="; the host prints a select or deselect request
 * for each node the hook pairs with it. Project builds two pools with embedded, frozen and linked
 * images and keeps the printed node names of the embedded ones. Commits and updates consider only
 * modified nodes, while merges and failed updates also include unmodified ones.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>The selection verification hook, through rcs-verify on a pool with embedded images.</summary>
    public class RevisionControlTests
    {
        /// <summary>
        /// Every request line ends with this reason.
        /// </summary>
        private const string REASON = ": An image pool and the image files it embeds are selected together.";

        /// <summary>
        /// Filled by Project with the node names of the embedded images E1, E2 and E3.
        /// </summary>
        private string _e1, _e2, _e3;

        /// <summary>Pool1 embeds E1 and E2 and links L; Pool2 embeds E3.</summary>
        private TestHost Project()
        {
            var host = new TestHost();
            foreach (string stName in new[] { "e1", "e2", "e3", "l" })
                host.File(stName + ".png", Pools.Png(Color.Red));
            // E2 is added with "freeze" and still counts as embedded, while the plain link L never
            // appears in a request.
            string output = host.Run("new", "add ImagePool Pool1", "add-image Pool1 E1 e1.png embed", "add-image Pool1 E2 e2.png freeze",
                "add-image Pool1 L l.png", "add ImagePool Pool2", "add-image Pool2 E3 e3.png embed");
            // A node name is a word, a bar and the file name, taken from the add-image output.
            _e1 = Regex.Match(output, @"\w+\|e1.png").Value;
            _e2 = Regex.Match(output, @"\w+\|e2.png").Value;
            _e3 = Regex.Match(output, @"\w+\|e3.png").Value;
            return host;
        }

        [Fact]
        public void CommitAndUpdateKeepPoolAndEmbeddedImagesTogether()
        {
            TestHost host = Project();
            // Pool2 and its image E3 are offered in each commit to show that they are not pulled
            // in with Pool1.
            string stOthers = " =" + _e3 + ":modified =Pool2:modified";
            // E2 is only added, not modified, and is still selected together with its pool.
            string output = host.Run("rcs-verify commit Pool1:modified =" + _e1 + ":modified =" + _e2 + ":added" + stOthers);
            Assert.Contains("select " + _e1 + " for Pool1" + REASON, output);
            Assert.Contains("select " + _e2 + " for Pool1" + REASON, output);
            Assert.DoesNotContain(_e3 + " for", output);

            // Starting from an image, its pool and the other embedded image of that pool are both
            // selected.
            output = host.Run("rcs-verify commit " + _e1 + ":modified =Pool1:modified =" + _e2 + ":modified" + stOthers);
            Assert.Contains("select Pool1 for " + _e1 + REASON, output);
            Assert.Contains("select " + _e2 + " for " + _e1 + REASON, output);
            Assert.DoesNotContain("Pool2 for", output);

            // Each changed image is paired with its own pool only.
            output = host.Run("rcs-verify commit " + _e1 + ":modified " + _e3 + ":modified =Pool1:modified =Pool2:modified");
            Assert.Contains("select Pool2 for " + _e3 + REASON, output);
            Assert.DoesNotContain("select " + _e1 + " for " + _e3, output);

            // Unmodified nodes take no part in a commit or an update.
            output = host.Run("rcs-verify update -Pool1:modified =" + _e1 + ":modified", "close");
            // Deselecting the pool also deselects its modified embedded image.
            Assert.Contains("deselect " + _e1 + " for Pool1" + REASON, output);
            Assert.DoesNotContain(_e2 + " for", output);
        }

        [Fact]
        public void MergeAndFailedUpdateIncludeUnmodifiedNodes()
        {
            TestHost host = Project();
            // "@7" gives the pool's revision.
            string output = host.Run("rcs-verify merge Pool1@7 =" + _e1 + ":added");
            // E1 was added and has no base revision: the pool's is named.
            Assert.Contains("select " + _e1 + " for Pool1 (url rcs:/demo/" + _e1 + ", revision 7)" + REASON, output);
            // E2 already has its own revision, so its own url and revision are named.
            Assert.Contains("select " + _e2 + " for Pool1 (url rcs:/demo/" + _e2 + ", revision 1)" + REASON, output);
            // A plain update of an unmodified pool produces no requests, but a failed update
            // selects both embedded images.
            Assert.Contains("0 requests", host.Run("rcs-verify update Pool1"));
            output = host.Run("rcs-verify update-failed Pool1", "close");
            Assert.Contains("select " + _e1 + " for Pool1" + REASON, output);
            Assert.Contains("select " + _e2 + " for Pool1" + REASON, output);
            Assert.Contains("2 requests", output);
        }

        [Fact]
        public void DeletedImageThatThePoolNoLongerListsIsPairedWithThePool()
        {
            TestHost host = Project();
            // The deleted image is listed in neither pool, yet it is paired with Pool1 in both
            // directions.
            string output = host.Run("rcs-verify commit Pool1:modified 0badf00d|old.png:deleted", "rcs-verify commit 0badf00d|old.png:deleted =Pool1:modified", "close");
            Assert.Contains("select 0badf00d|old.png for Pool1" + REASON, output);
            Assert.Contains("select Pool1 for 0badf00d|old.png" + REASON, output);
        }
    }
}

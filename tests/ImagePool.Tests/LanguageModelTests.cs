/*
 * Checks the language model that the host's "build" prints for image pools, driving a TestHost
 * with text actions and changing stored objects between builds. Each pool item with a valid
 * identifier becomes a STRING variable of the pool's function block, set in FB_Init to the pool
 * name, a dot and the item ID. Items whose IDs are not identifiers are reported with a position
 * and left out. The compiler version decides how the global pool's block is named and whether
 * CONCAT is qualified with VisuElems.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;
using static ImagePool.Tests.SvgTests;

namespace ImagePool.Tests
{
    public class LanguageModelTests
    {
        [Fact]
        public void BuildGivesEachPoolItsModel()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1", "add ImagePool Pool2", "batch imagepool createglobalimagepool", "set compiler-version X 3.4.0.0");
            AddItem("Pool1", "Logo", "logo.png");
            AddItem("GlobalImagePool", "Star", "star.png");
            // Turning DownloadByVisu off on Pool2 makes the build report that Pool2 has no
            // language model.
            IMetaObject mo = ObjectMgr.GetObjectToModify(Project, Actions.FindObject("Pool2"));
            mo.AddProperty(new ImagePoolPropertiesObject { DownloadByVisu = false });
            ObjectMgr.SetObject(mo, true);

            string output = host.Run("build");
            Assert.Contains("language model of Pool1:\nFUNCTION_BLOCK Pool1\nVAR\n\tLogo : STRING;\nEND_VAR\nMETHOD FB_Init : BOOL\n", output);
            Assert.Contains("\tLogo := VisuElems.CONCAT('Pool1.', 'Logo');\nEND_METHOD\nEND_FUNCTION_BLOCK\n", output);
            Assert.Contains("Pool2: no language model", output);
            Assert.Contains("FUNCTION_BLOCK __POOL_GlobalImagePool\nVAR\n\tStar : STRING;", output);

            Assert.Contains("FUNCTION_BLOCK GlobalImagePool\n", host.Run("set compiler-version X 3.3.2.0", "build"));
            Assert.Contains("FUNCTION_BLOCK GlobalImagePool\n", host.Run("set compiler-version X 3.5.17.0", "save " + host.Folder + "/demo.library", "build"));
            host.Run("close");
        }

        [Fact]
        public void ItemWithoutIdentifierIsReportedAtItsRowAndLeftOut()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1");
            AddItem("Pool1", "Logo", "logo.png");
            AddItem("Pool1", "2nd", "second.png");
            AddItem("Pool1", "Bad Id", "bad.png");
            IMetaObject mo = ObjectMgr.GetObjectToModify(Project, Actions.FindObject("Pool1"));
            ((IImagePoolObject2)mo.Object).Add(((IImagePoolObject2)mo.Object).CreateItem());
            ObjectMgr.SetObject(mo, true);
            var pool = (IImagePoolObject2)ObjectMgr.GetObjectToRead(Project, Actions.FindObject("Pool1")).Object;

            string output = host.Run("build");
            // Group 1 is the packed position number and group 2 the rejected ID; the messages come
            // out in item order.
            MatchCollection messages = Regex.Matches(output, @"message: Error \(Image Pool\) \[Pool1 @(\d+)\]: The image ID '([^']*)' is no identifier");
            Assert.Equal(new[] { "2nd", "Bad Id" }, messages.Cast<Match>().Select(m => m.Groups[2].Value));
            foreach (Match message in messages)
            {
                long nPositionId;
                short nOffset;
                // The packed number splits into a position id and an offset, and ImagePosition
                // then yields the item id and column. The item id must lead back to the item with
                // the reported ID, in column 0.
                PositionHelper.SplitPosition(long.Parse(message.Groups[1].Value), out nPositionId, out nOffset);
                var position = new ImagePosition(nPositionId);
                Assert.Equal(message.Groups[2].Value, ((IImagePoolItem)pool.GetImagePoolItemFromItemId(position.ItemId)).ID);
                Assert.Equal(0, position.Column);
            }
            Assert.Contains("VAR\n\tLogo : STRING;\nEND_VAR", output);
            Assert.DoesNotContain("2nd :", output);
            // The search starts at the first "language model of", since the error messages before
            // it do contain "Bad Id".
            Assert.DoesNotContain("Bad", output.Substring(output.IndexOf("language model of")));
            host.Run("close");
        }

        [Fact]
        public void LibraryIdentifiersFollowTheCompilerVersion()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1", "set compiler-version X 3.3.1.20", "build");
            AddItem("Pool1", "Logo", "logo.png");
            Assert.Contains("\tLogo := VisuElems.CONCAT('Pool1.', 'Logo');", host.Run("build"));

            string output = host.Run("set compiler-version X 3.3.1.19", "build");
            Assert.Contains("language model removed: Pool1", output);
            Assert.Contains("\tLogo := CONCAT('Pool1.', 'Logo');", output);
            // A second build at the same version finds no model to remove.
            Assert.DoesNotContain("removed", host.Run("build"));
            host.Run("set compiler-version X 3.5.17.0", "close");
        }
    }
}

/*
 * Tests the image pool's properties page through the "properties" action, which prints one line
 * per control and accepts check, uncheck, select and click steps. Control picks a control's last
 * printed line, so the state after the steps is read. Stored reads the ImagePoolPropertiesObject
 * kept by the object manager, so tests can compare what the page shows with what was saved. The
 * tests cover defaults, storing ticked options, the symbol text list combo, removal of the
 * language model and marking the library as a symbol library.
 */
using System;
using System.Linq;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>The image pool's page in the host's Properties dialog (`properties` action).</summary>
    public class PropertiesTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own host.
        /// </summary>
        private readonly TestHost _host = new TestHost();

        /// <summary>The line printed for a control of the page, e.g. "_downloadByVisu 'Download...': on"; the last one printed.</summary>
        private static string Control(string output, string stName)
        {
            // The page may be printed more than once in one run; taking the last match reads the
            // final state, and Trim strips the two-space indent.
            return output.Split('\n').Last(l => l.StartsWith("  " + stName)).Trim();
        }

        private static ImagePoolPropertiesObject Stored(string stName)
        {
            var mo = HostServices.ObjectManager.GetObjectToRead(Actions.Primary.Handle, Actions.FindObject(stName));
            // Null while no properties object has been stored for the pool.
            return (ImagePoolPropertiesObject)mo.GetProperty(ImagePoolPropertiesObject.TypeGuid);
        }

        [Fact]
        public void PageShowsDefaultsOrStoredProperties()
        {
            // With nothing stored, the page shows download by visualisation on and the other two
            // options off.
            string output = _host.Run("new", "add ImagePool P", "properties P");
            Assert.EndsWith(": on", Control(output, "_downloadByVisu"));
            Assert.EndsWith(": off", Control(output, "_cbDownloadOnlyUsedImages"));
            Assert.EndsWith(": off", Control(output, "_cbInternalUsage"));

            var mo = HostServices.ObjectManager.GetObjectToModify(Actions.Primary.Handle, Actions.FindObject("P"));
            // A stored properties object replaces the defaults on the next display.
            mo.AddProperty(new ImagePoolPropertiesObject { DownloadByVisu = false, DownloadOnlyUsedImages = true });
            HostServices.ObjectManager.SetObject(mo, true);
            output = _host.Run("properties P", "close");
            Assert.EndsWith(": off", Control(output, "_downloadByVisu"));
            Assert.EndsWith(": on", Control(output, "_cbDownloadOnlyUsedImages"));
            Assert.DoesNotContain("error", output);
        }

        [Fact]
        public void TickedOptionsAreStoredAndShownAfterReopen()
        {
            _host.Run("new", "add ImagePool P", "properties P");
            // Only opening the page stores nothing.
            Assert.Null(Stored("P"));
            // All three changes in one action are stored together.
            string output = _host.Run("properties P check _cbDownloadOnlyUsedImages check _cbInternalUsage uncheck _downloadByVisu");
            ImagePoolPropertiesObject property = Stored("P");
            Assert.True(property.DownloadOnlyUsedImages && property.Internal && !property.DownloadByVisu);

            output = _host.Run("save", "close", "open", "properties P", "close");
            Assert.EndsWith(": on", Control(output, "_cbDownloadOnlyUsedImages"));
            Assert.EndsWith(": on", Control(output, "_cbInternalUsage"));
            Assert.EndsWith(": off", Control(output, "_downloadByVisu"));
        }

        [Fact]
        public void SymbolTextListListsTextListsAndStoresTheChoice()
        {
            string output = _host.Run("new", "add ImagePool P", "add TextList TL1", "add TextList TL2", "properties P select _cbSymbolTextList TL2");
            // The combo lists an empty entry first, then every text list in project order.
            Assert.Equal("_cbSymbolTextList: '' | 'TL1' | 'TL2', selected 'TL2'", Control(output, "_cbSymbolTextList"));
            Assert.Equal("TL2", Stored("P").SymbolTextList);

            // Choosing the empty entry stores an empty string, not null.
            _host.Run("properties P select _cbSymbolTextList \"\"");
            Assert.Equal("", Stored("P").SymbolTextList);

            // The dialog is opened directly so the page's Reload can be called. The combo still
            // holds three entries afterwards, so reloading does not add the text lists twice.
            using (var dialog = new PropertiesDialog(Actions.Primary.Handle, Actions.FindObject("P")))
            {
                ((PELTELOR.ElreVia.Core.Views.IPropertiesEditorView)dialog.Tabs.TabPages[0].Tag).Reload();
                Assert.Equal(3, dialog.Controls.Find("_cbSymbolTextList", true).OfType<System.Windows.Forms.ComboBox>().Single().Items.Count);
            }
            _host.Run("close");
        }

        [Fact]
        public void SavingWithoutDownloadByVisuRemovesTheLanguageModel()
        {
            _host.Run("new", "add ImagePool P", "build");
            // Language models are keyed by the project handle together with the pool's object
            // guid.
            var key = Tuple.Create(Actions.Primary.Handle, Actions.FindObject("P"));

            // Changing another option while download by visualisation stays on keeps the model
            // built above.
            _host.Run("properties P check _cbInternalUsage");
            Assert.True(HostServices.LanguageModels.Models.ContainsKey(key));

            // Unticking download by visualisation removes the pool's model when the page is
            // closed.
            string output = _host.Run("properties P uncheck _downloadByVisu", "close");
            Assert.Contains("language model removed: P", output);
            Assert.False(HostServices.LanguageModels.Models.ContainsKey(key));
        }

        [Fact]
        public void MarkAsSymbolLibrarySetsProjectInformationAndRunsCommand()
        {
            // Without a ProjectInformation object, the click sends no command to the command
            // manager.
            string output = _host.Run("new", "add ImagePool P", "properties P click _btMarkLibAsSymbolLib");
            Assert.DoesNotContain("command manager", output);

            // With ProjectInformation present, the click sets VisuSymbolLibrary to true and
            // executes the command with the "###InsertOnlyVisuElems###" argument.
            output = _host.Run("add ProjectInformation Info", "properties P click _btMarkLibAsSymbolLib");
            Assert.Contains("command manager: execute {8de1b44e-6065-4fd8-8e10-490ea0168f7c} ###InsertOnlyVisuElems###", output);
            var info = (ProjectInfoObject)HostServices.ObjectManager.GetObjectToRead(Actions.Primary.Handle, ProjectInfoObject.ObjectGuid).Object;
            Assert.Equal(true, info.GetValue("VisuSymbolLibrary"));
            _host.Run("close");
        }
    }
}

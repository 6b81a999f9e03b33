/*
 * Checks the image-pool search actions by what they print. MakeProjects saves a library, then
 * builds a primary project with a global pool, an application pool, a project-level pool and a
 * library manager, with the library opened beside it; both search-id tests rely on that layout and
 * close every project in a finally block. The global-search tests build their own projects and
 * reset the no-pool-objects setting, and the id-cell test reads pixels of the PNG files the action
 * draws.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>Finding images as other editors do: search-id, global-search and the image ID cells.</summary>
    public class SearchTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own TestHost and
        /// temporary folder.
        /// </summary>
        private readonly TestHost _host = new TestHost();

        /// <summary>Closes the projects that the test opened beside the primary one.</summary>
        private static void CloseAll()
        {
            foreach (IProject project in HostServices.ObjectManager.Projects)
                project.Close();
        }

        /// <summary>
        /// A library lib.library with pool LibPool (Img, LibOnly), and a primary project with the
        /// global pool, Dev.App.AppPool and Pool1 each holding Img, a library manager Lib, and the
        /// library opened beside it.
        /// </summary>
        private void MakeProjects()
        {
            EditorTests.Png(_host, "red.png", 8, 8, Color.Red);
            string stLib = Path.Combine(_host.Folder, "lib.library");
            // The library has its own Actions on lib.library and is saved and closed before the
            // primary project opens it; each step must report success.
            var lib = new Actions(stLib);
            foreach (string stAction in new[] { "new", "add ImagePool LibPool", "add-image LibPool Img red.png", "add-image LibPool LibOnly red.png", "save", "close" })
                Assert.True(lib.Run(stAction));
            _host.Run("new", "add Device Dev", "add Application App Dev", "add ImagePool AppPool Dev.App", "add ImagePool Pool1",
                "batch imagepool createglobalimagepool", "add LibraryManager Lib", "open " + stLib,
                "add-image GlobalImagePool Img red.png", "add-image Dev.App.AppPool Img red.png", "add-image Dev.App.AppPool AppOnly red.png",
                "add-image Pool1 Img red.png", "add-image Pool1 Top red.png");
        }

        private string Found(string stAction)
        {
            return _host.Run(stAction).Trim();
        }

        [Fact]
        public void SearchIdFollowsSearchOrderAndSwitches()
        {
            MakeProjects();
            try
            {
                // From the application pool, Img is found first in the global pool although
                // AppPool also holds it; no-global skips the global pool, so the next search stops
                // at AppPool.
                Assert.StartsWith("Img found in GlobalImagePool (project", Found("search-id Img Dev.App.AppPool"));
                Assert.StartsWith("Img found in Dev.App.AppPool", Found("search-id Img Dev.App.AppPool no-global"));
                _host.Run("add-image GlobalImagePool GlobalOnly red.png");
                Assert.Equal("GlobalOnly not found", Found("search-id GlobalOnly Pool1 no-global"));
                // A search from the application pool reaches the project-level Pool1 for Top, but
                // a search from Pool1 does not reach AppOnly inside the application pool.
                Assert.StartsWith("Top found in Pool1", Found("search-id Top Dev.App.AppPool"));
                Assert.Equal("AppOnly not found", Found("search-id AppOnly Pool1"));
                // An image held only by the library is found in its pool and reported with the
                // library's path; no-libraries leaves it out.
                Assert.EndsWith("LibOnly found in LibPool (project " + Path.Combine(_host.Folder, "lib.library") + ")", Found("search-id LibOnly Dev.App"));
                Assert.Equal("LibOnly not found", Found("search-id LibOnly Dev.App no-libraries"));
                Assert.Equal("Unknown not found", Found("search-id Unknown Dev.App"));
            }
            finally
            {
                CloseAll();
            }
        }

        [Fact]
        public void PathsNameThePoolOrFollowLibraryNamespaces()
        {
            MakeProjects();
            try
            {
                Assert.StartsWith("Pool1.Img found in Pool1", Found("search-id Pool1.Img Dev.App"));
                // A namespace that no library manager item has finds nothing in the library.
                Assert.Equal("Top.Dep.LibPool.LibOnly not found", Found("search-id Top.Dep.LibPool.LibOnly Dev.App no-libraries"));
                // Adding library manager items Top and Top.Dep lets the dotted path reach LibPool
                // and find LibOnly, even with no-libraries still given.
                _host.Run("lib-item Lib Top other", "lib-item Lib Top.Dep lib placeholder");
                Assert.StartsWith("Top.Dep.LibPool.LibOnly found in LibPool", Found("search-id Top.Dep.LibPool.LibOnly Dev.App no-libraries"));
            }
            finally
            {
                CloseAll();
            }
        }

        [Fact]
        public void GlobalSearchFindsOrCreatesTheGlobalPool()
        {
            EditorTests.Png(_host, "logo.png", 8, 8, Color.Blue);
            string output = _host.Run("new", "add Device Dev", "add Application App Dev", "add ImagePool AppPool Dev.App", "add ImagePool Pool1",
                "global-search pics\\logo.png Pool1", "add-image GlobalImagePool logo logo.png",
                "global-search pics\\logo.png Dev.App.AppPool", "global-search pics\\logo.small.png Pool1", "global-search pics.d\\logo Pool1");
            // The first search runs before add-image puts logo into GlobalImagePool, so it reports
            // that pool as not existing yet.
            Assert.Contains("global pool GlobalImagePool (project " + _host.Folder + Path.DirectorySeparatorChar + "demo.project): does not exist yet", output);
            Assert.Contains("GlobalImagePool (project " + _host.Folder + Path.DirectorySeparatorChar + "demo.project): exists as logo", output);
            // The ID comes from the file name, so logo.small.png yields an ID with a dot and an
            // error, while the dot in the folder pics.d does no harm.
            Assert.Contains("message: Error: The image ID must not contain a dot.", output);
            Assert.Equal(3, output.Split('\n').Count(l => l.EndsWith(": exists as logo")));
            try
            {
                // no-pool-objects belongs to the shared environment, so the finally block turns it
                // off again and keeps it from reaching later tests.
                output = _host.Run("set feature-setting object-pool/no-pool-objects true", "global-search pics\\logo.png Dev.App.AppPool", "global-search x.png Dev.App", "list", "close");
            }
            finally
            {
                _host.Run("set feature-setting object-pool/no-pool-objects false");
            }
            // With the setting on, searches from the application name Dev.App.GlobalImagePool as
            // missing, and the list afterwards shows exactly one such object.
            Assert.Equal(2, output.Split('\n').Count(l => l.StartsWith("global pool Dev.App.GlobalImagePool") && l.EndsWith("does not exist yet")));
            Assert.Equal(1, output.Split('\n').Count(l => l.Contains("Dev.App.GlobalImagePool : GlobalImagePoolObject")));
        }

        [Fact]
        public void GlobalSearchOutsideApplicationsKeepsOneProjectLevelPool()
        {
            string output;
            EditorTests.Png(_host, "x.png", 8, 8, Color.Blue);
            try
            {
                // Outside any application, repeated searches before and after add-image must leave
                // one project-level GlobalImagePool object and print no error.
                output = _host.Run("new", "add ImagePool TopPool", "set feature-setting object-pool/no-pool-objects true",
                    "global-search x.png TopPool", "global-search x.png TopPool", "add-image GlobalImagePool x x.png", "global-search x.png TopPool", "list", "close");
            }
            finally
            {
                _host.Run("set feature-setting object-pool/no-pool-objects false");
            }
            Assert.Equal(1, output.Split('\n').Count(l => l.StartsWith("  GlobalImagePool : GlobalImagePoolObject")));
            Assert.DoesNotContain("error in global-search", output);
            Assert.Contains("global pool GlobalImagePool (project " + Path.Combine(_host.Folder, "demo.project") + "): exists as x", output);
        }

        /// <summary>Pixels of the drawn cell's row (below the column header).</summary>
        private Color[] CellPixels(string stFile)
        {
            // Reads every column of the 16 rows from y = 22 to 37; ToArray runs before the using
            // block disposes the bitmap.
            using (var bitmap = new Bitmap(Path.Combine(_host.Folder, stFile)))
                return Enumerable.Range(0, bitmap.Width).SelectMany(x => Enumerable.Range(22, 16).Select(y => bitmap.GetPixel(x, y))).ToArray();
        }

        [Fact]
        public void IdCellDrawsImageOrNotFoundAndEditorAddsToGlobalPool()
        {
            EditorTests.Png(_host, "red.png", 8, 8, Color.Red);
            EditorTests.Png(_host, "logo.png", 8, 8, Color.Blue);
            string stDir = _host.Folder + Path.DirectorySeparatorChar;
            // Draws a found ID, an unknown ID and a typed pool-qualified ID; accepting the typed
            // ID must not create a global pool.
            string output = _host.Run("new", "add Device Dev", "add Application App Dev", "add ImagePool AppPool Dev.App", "add-image Dev.App.AppPool Img red.png",
                "id-cell Dev.App.AppPool Img " + stDir + "found.png", "id-cell Dev.App.AppPool Nope " + stDir + "missing.png",
                "id-cell Dev.App.AppPool AppPool.Img " + stDir + "typed.png type", "list");
            Assert.Contains("id cell: accepted AppPool.Img", output);
            Assert.DoesNotContain("GlobalImagePool", output);

            Color[] found = CellPixels("found.png"), missing = CellPixels("missing.png");
            // The found cell has pure red from red.png and a pixel with every channel under 80;
            // the missing cell has neither, only a grey with equal channels between 121 and 199.
            Assert.Contains(found, c => c.R == 255 && c.G == 0 && c.B == 0);
            Assert.Contains(found, c => c.R < 80 && c.G < 80 && c.B < 80);
            Assert.DoesNotContain(missing, c => c.R == 255 && c.G == 0);
            Assert.DoesNotContain(missing, c => c.R < 80 && c.G < 80 && c.B < 80);
            Assert.Contains(missing, c => c.R == c.G && c.G == c.B && c.R > 120 && c.R < 200);

            // Typing a file name instead of an ID is accepted, and the image is added to
            // GlobalImagePool under the ID logo.
            output = _host.Run("id-cell Dev.App.AppPool logo.png " + stDir + "typed.png type", "list", "close");
            Assert.Contains("id cell: accepted logo.png", output);
            Assert.Contains("  GlobalImagePool : GlobalImagePoolObject\n    logo | ", output.Replace("\r", ""));
        }
    }
}

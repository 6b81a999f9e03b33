/*
 * Pools reads and changes pools of the primary project through HostServices.ObjectManager, and can
 * add items with or without a file reference. The tests check item naming in the global pool,
 * image filling through the extern access component, and search folders from options. They also
 * check the pool cache, the removal and import of embedded files with pools, embedding when saving
 * a library, and how list reports the link type and whether a file resolves. Most checks read the
 * text that list prints.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>Pools of the primary project as the tests fill them.</summary>
    static class Pools
    {
        public static object Read(string stPool)
        {
            return HostServices.ObjectManager.GetObjectToRead(Actions.Primary.Handle, Actions.FindObject(stPool)).Object;
        }

        public static void AddItem(string stPool, string stId, string stFileId)
        {
            // The change is made on the object obtained for modification and handed back through
            // SetObject at the end.
            IMetaObject mo = HostServices.ObjectManager.GetObjectToModify(Actions.Primary.Handle, Actions.FindObject(stPool));
            // The item is created by the pool itself, through its IImagePoolObject2 interface.
            IImagePoolItem2 item = ((IImagePoolObject2)mo.Object).CreateItem();
            item.ID = stId;
            item.FileID = stFileId;
            ((IImagePoolObject)mo.Object).Add(item);
            HostServices.ObjectManager.SetObject(mo);
        }

        /// <summary>An item referencing the file: linked, embedded or embedded and frozen.</summary>
        public static string AddFile(string stPool, string stId, string stPath, string stLink = "linked")
        {
            // "embedded" sets Embedded, and "frozen" freezes the reference. Any other value,
            // including the default "linked", leaves the reference as created.
            IFileReference reference = HostServices.Engine.FileReferenceManager.CreateExternalFile(stPath, Actions.Primary.Handle, Actions.FindObject(stPool));
            if (stLink == "embedded")
                reference.Embedded = true;
            else if (stLink == "frozen")
                reference.Freeze();
            AddItem(stPool, stId, reference.FileId);
            return reference.FileId;
        }

        public static byte[] Png(Color color)
        {
            using (var bitmap = new Bitmap(2, 2))
            using (var stream = new MemoryStream())
            {
                // Only the top-left pixel is set; that pixel is the one the extern access test
                // reads back.
                bitmap.SetPixel(0, 0, color);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    /// <summary>File references, images, caches and the event watcher.</summary>
    public class FileReferenceTests
    {
        /// <summary>
        /// Option paths given to "set option"; the user path and the project path differ only in
        /// their first part.
        /// </summary>
        private const string UserImagePath = "User\\{246001F4-279D-43AC-B241-948EB31120E1}\\GlobalVisuImageFilePath";
        private const string ProjectImagePath = "Project\\{246001F4-279D-43AC-B241-948EB31120E1}\\GlobalVisuImageFilePath";

        [Fact]
        public void AddImagePoolItemNamesItemsAfterTheirFiles()
        {
            var host = new TestHost();
            host.File("logo.png", Pools.Png(Color.Red));
            host.File("a.b.png", Pools.Png(Color.Red));
            host.Run("new", "batch imagepool createglobalimagepool");
            IMetaObject mo = HostServices.ObjectManager.GetObjectToModify(Actions.Primary.Handle, Actions.FindObject("GlobalImagePool"));
            var pool = (IGlobalImagePoolObject)mo.Object;
            // the environment hands paths in its (Windows) form
            IImagePoolItem item = pool.AddImagePoolItem(Path.Combine(host.Folder, "logo.png").Replace('/', '\\'));
            // The ID is the file name without its extension, and the FileID ends in "|logo.png".
            Assert.Equal("logo", item.ID);
            Assert.EndsWith("|logo.png", item.FileID);
            Assert.Equal(AutoUpdateMode.Always, HostServices.Engine.FileReferenceManager.GetExternalFile(item.FileID, mo.ProjectHandle, false).AutoUpdateMode);
            // Adding the same file again returns the existing item instead of a new one.
            Assert.Same(item, pool.AddImagePoolItem("logo.png"));
            // Another folder, and a name without an extension, still give the same item; the dot
            // in "pics.d" does not enter the ID.
            Assert.Same(item, pool.AddImagePoolItem(Path.Combine(host.Folder, "pics.d", "logo").Replace('/', '\\')));
            // From "a.b.png" only "a" becomes the ID, and an error about the dot is reported.
            Assert.Equal("a", pool.AddImagePoolItem("a.b.png").ID);
            Assert.Contains("Error: " + Strings.IDContainsPoint, HostServices.Messages.Lines);
            // Two items in all, logo and a: the repeated adds did not grow the pool.
            Assert.Equal(2, pool.Count);
        }

        /// <summary>
        /// Implements only IImagePoolItem; Item3 adds IImagePoolItem3 with a null ImageInfo.
        /// </summary>
        private class PlainItem : IImagePoolItem
        {
            public string ID { get; set; }
            public string FileID { get; set; }
            public Image Image { get; set; }
        }

        private class Item3 : PlainItem, IImagePoolItem3
        {
            public int ItemId { get { return 1; } }
            public IImageInfo ImageInfo { get { return null; } }
            public void ResetImageInfo() { }
        }

        [Fact]
        public void ExternAccessFillsTheImageOfItemsWithoutImageInfo()
        {
            var host = new TestHost();
            host.File("logo.png", Pools.Png(Color.Red));
            host.Run("new", "add ImagePool Pool1");
            string stFileId = Pools.AddFile("Pool1", "logo", "logo.png");
            // The component is created through ComponentManager from the type GUID of
            // ImagePoolUtilitiesExternAccess.
            var access = (IImagePoolUtilities)ComponentManager.Singleton.CreateInstance(TypeGuidAttribute.Of(typeof(ImagePoolUtilitiesExternAccess)));
            var plain = new PlainItem { ID = "logo", FileID = stFileId };
            var item3 = new Item3 { ID = "logo", FileID = stFileId };
            access.SetImageInImagePoolItem(plain, Actions.Primary.Handle, Actions.FindObject("Pool1"));
            access.SetImageInImagePoolItem(item3, Actions.Primary.Handle, Actions.FindObject("Pool1"));
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)plain.Image).GetPixel(0, 0).ToArgb());
            // The item with IImagePoolItem3 does not get an image, while the plain item gets the
            // red pixel of the file.
            Assert.Null(item3.Image);
        }

        [Fact]
        public void UserAndProjectImagePathsBecomeTheImageSearchFolders()
        {
            var host = new TestHost();
            string stUser = Path.Combine(host.Folder, "user"), stProject = Path.Combine(host.Folder, "shared");
            host.File("shared/only.png", Pools.Png(Color.Red));
            try
            {
                // Both options are set before "new", so the new project picks up the search
                // folders.
                string output = host.Run("set option " + UserImagePath + " " + stUser, "set option " + ProjectImagePath + " " + stProject,
                    "new", "add ImagePool Pool1");
                Pools.AddFile("Pool1", "only", "only.png");
                output = host.Run("list");
                // The user folder comes first and the project folder second, joined with ';'.
                Assert.Equal(stUser + ";" + stProject, HostServices.Engine.FileReferenceManager.GetDirectoryList(ImageSystemFolder.Guid).DirectoriesString);
                // only.png exists only in the shared folder, yet the relative name resolves
                // through that search folder.
                Assert.Matches("only \\| \\w+\\|only.png \\| linked \\| found", output);
            }
            finally
            {
                // Clearing both options and opening a new project resets the search list for later
                // tests; the check below expects ".\\".
                host.Run("set option " + UserImagePath + " \"\"", "set option " + ProjectImagePath + " \"\"", "new");
            }
            Assert.Equal(".\\", HostServices.Engine.FileReferenceManager.GetDirectoryList(ImageSystemFolder.Guid).DirectoriesString);
        }

        [Fact]
        public void PoolCacheForgetsOnAddRemoveCloseAndPrimarySwitch()
        {
            var host = new TestHost();
            // P lives under the application Dev.App rather than at project level.
            host.Run("new", "add ImagePool Pool1", "add Device Dev", "add Application App Dev", "add ImagePool P Dev.App");
            ImagePoolCache cache = ImagePoolCache.Singleton;
            int nHandle = Actions.Primary.Handle;
            // Only Pool1 is listed; P under the application is not.
            Assert.Single(cache.GetPoolImagePools(nHandle));
            Assert.Null(cache.GetGlobalImagePool(nHandle));
            host.Run("batch imagepool createglobalimagepool", "add ImagePool Pool2");
            Assert.Equal(2, cache.GetPoolImagePools(nHandle).Count);
            Assert.Equal("GlobalImagePool", cache.GetGlobalImagePool(nHandle).Name);
            host.Run("remove Pool2");
            var pools = cache.GetPoolImagePools(nHandle);
            Assert.Single(pools);
            host.Run("save " + Path.Combine(host.Folder, "other.project"), "new");
            // After the primary project changes, the cache hands out a new list rather than the
            // earlier one.
            Assert.NotSame(pools, cache.GetPoolImagePools(nHandle));
            HostServices.ObjectManager.CloseProject(nHandle);
            // Once the project is closed, the cache gives an empty list for its handle.
            Assert.Empty(cache.GetPoolImagePools(nHandle));
        }

        [Fact]
        public void DeletingAPoolRemovesItsEmbeddedFiles()
        {
            var host = new TestHost();
            host.File("a.png", Pools.Png(Color.Red));
            host.File("s.png", Pools.Png(Color.Red));
            host.Run("new", "add ImagePool Pool1", "add ImagePool Pool2");
            string stFileId = Pools.AddFile("Pool1", "a", "a.png", "embedded");
            Pools.AddFile("Pool1", "s", "s.png", "embedded");
            // s.png is embedded into both pools, while a.png is embedded into Pool1 alone.
            Pools.AddFile("Pool2", "s", "s.png", "embedded");
            Assert.Contains(stFileId + " : EmbeddedFileObject", host.Run("list"));
            // the file that Pool2 lists too stays embedded
            string output = host.Run("remove Pool1", "list");
            Assert.DoesNotContain(stFileId + " : EmbeddedFileObject", output);
            // Pool2's s stays embedded and found after Pool1 is removed.
            Assert.Matches("s \\| \\w+\\|s.png \\| embedded \\| found", output);
        }

        [Fact]
        public void ImportCarriesEmbeddedFilesOnceAndGivesItemsTheNewPool()
        {
            var host = new TestHost();
            string stSource = Path.Combine(host.Folder, "source.project");
            string stPng = host.File("a.png", Pools.Png(Color.Red));
            host.Run("new", "add ImagePool Pool1");
            Pools.AddFile("Pool1", "a", "a.png", "embedded");
            host.Run("save " + stSource, "close", "new");
            // With the file gone, "found" below can only come from the embedded copy.
            File.Delete(stPng);
            string output = host.Run("import " + stSource + " Pool1", "import " + stSource + " Pool1", "list");
            // Two imports of the same pool give two pools but one embedded file object.
            Assert.Single(Regex.Matches(output, "EmbeddedFileObject"));
            Assert.Equal(2, Regex.Matches(output, "a \\| \\w+\\|a.png \\| embedded \\| found").Count);
            int nHandle = Actions.Primary.Handle;
            // Visits each object named Pool1, one per import, and checks that its first item
            // points to that very object and to the current project.
            foreach (Guid guid in HostServices.ObjectManager.GetAllObjects(nHandle, "Pool1"))
            {
                var item = (ImagePoolItem)((IImagePoolObject)HostServices.ObjectManager.GetObjectToRead(nHandle, guid).Object)[0];
                Assert.Equal(guid, item.ContainingMetaObject.ObjectGuid);
                Assert.Equal(nHandle, item.ContainingMetaObject.ProjectHandle);
            }
        }

        [Fact]
        public void ImportingAGlobalPoolMergesItAndTheSourceWins()
        {
            var host = new TestHost();
            string stSource = Path.Combine(host.Folder, "source.project");
            host.File("blue.png", Pools.Png(Color.Blue));
            host.Run("new", "batch imagepool createglobalimagepool");
            // A FileID with no file reference behind it.
            Pools.AddItem("GlobalImagePool", "red", "k1|red.png");
            string stBlue = Pools.AddFile("GlobalImagePool", "blue", "blue.png", "embedded");
            // The target project gets its own global pool, where red points at another file and
            // green is new.
            host.Run("save " + stSource, "close", "new", "batch imagepool createglobalimagepool");
            Pools.AddItem("GlobalImagePool", "red", "k3|grey.png");
            Pools.AddItem("GlobalImagePool", "green", "k4|green.png");
            string output = host.Run("import " + stSource + " GlobalImagePool", "list");
            // The import merges into the one global pool instead of adding a second.
            Assert.Single(Regex.Matches(output, "GlobalImagePool : GlobalImagePoolObject"));
            var pool = (IImagePoolObject)Pools.Read("GlobalImagePool");
            // Green keeps its place; red and blue follow from the source.
            Assert.Equal("green red blue", string.Join(" ", Enumerable.Range(0, pool.Count).Select(i => pool[i].ID)));
            // For the clashing ID "red", the source item's FileID wins.
            Assert.Equal("k1|red.png", pool.GetImagePoolItemFromID("red").FileID);
            // the embedded files of the merged items come along
            Assert.Contains("  " + stBlue + " : EmbeddedFileObject", output);
        }

        [Fact]
        public void SavingAsLibraryEmbedsLinkedImages()
        {
            var host = new TestHost();
            string stPng = host.File("a.png", Pools.Png(Color.Red));
            string stLibrary = Path.Combine(host.Folder, "pools.library");
            string stMissing = host.File("b.png", Pools.Png(Color.Red));
            host.Run("new", "add ImagePool Pool1");
            Pools.AddFile("Pool1", "a", "a.png");
            Pools.AddFile("Pool1", "b", "b.png");
            // Deleted before the library is saved, so there is nothing to embed for b.
            File.Delete(stMissing);
            host.Run("save " + stLibrary, "close");
            // Deleted after the save, so "found" for a below comes from the embedded copy in the
            // library.
            File.Delete(stPng);
            string output = host.Run("open " + stLibrary, "list");
            Assert.Matches("a \\| \\w+\\|a.png \\| embedded \\| found", output);
            // a file that is not found is not embedded
            Assert.Matches("b \\| \\w+\\|b.png \\| linked \\| not found", output);
        }

        [Fact]
        public void ListShowsLinkTypeAndWhetherTheFileResolves()
        {
            var host = new TestHost();
            foreach (string stName in new[] { "a", "b", "c" })
                host.File(stName + ".png", Pools.Png(Color.Red));
            host.Run("new", "add ImagePool Pool1");
            Pools.AddFile("Pool1", "a", "a.png");
            Pools.AddFile("Pool1", "b", "b.png", "embedded");
            Pools.AddFile("Pool1", "c", "c.png", "frozen");
            // An item whose FileID has no reference; list shows it as "no reference" and "not
            // found".
            Pools.AddItem("Pool1", "d", "k1|d.png");
            Assert.Matches("a \\| \\w+\\|a.png \\| linked \\| found", host.Run("list"));
            foreach (string stName in new[] { "a", "b", "c" })
                File.Delete(Path.Combine(host.Folder, stName + ".png"));
            string output = host.Run("list");
            Assert.Matches("a \\| \\w+\\|a.png \\| linked \\| not found", output);
            Assert.Matches("b \\| \\w+\\|b.png \\| embedded \\| found", output);
            Assert.Matches("c \\| \\w+\\|c.png \\| embedded and frozen \\| found", output);
            Assert.Contains("d | k1|d.png | no reference | not found", output);
        }
    }
}

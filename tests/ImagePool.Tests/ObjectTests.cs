/*
 * Checks image pool objects through host actions: which variant each "add" creates and where it
 * may go, the feature setting that refuses top-level pools, the one global pool, and save/open
 * round trips. Tests either read the printed output or read pools back with Pools.Read. Dump turns
 * a pool's items into "ID|FileID|ItemId " strings, which are compared before and after a reload.
 * The last two tests store project states through ObjectManager directly: an obsolete pool, a
 * global pool under its legacy name, properties saved in an older format and items stored without
 * item ids.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>Image pool objects: creation, the global pool, saving and opening.</summary>
    public class ObjectTests
    {
        [Fact]
        public void AddCreatesPoolVariantsBelowApplicationsAndLoadsTheLibrary()
        {
            var host = new TestHost();
            // The number after the name picks the variant: 2 gives a hidden pool, 4 a transient
            // one and 6 (2 plus 4) a hidden transient one. A pool under Dev is refused but one
            // under Dev.App is allowed, and "Pool-3" fails the name check.
            string output = host.Run("new", "add ImagePool Pool1", "add ImagePool H 2", "add ImagePool T 4", "add ImagePool HT 6",
                "add Device Dev", "add ImagePool P Dev", "add Application App Dev", "add ImagePool P Dev.App", "add ImagePool Pool-3");
            Assert.Contains("added Pool1 : ImagePoolObject", output);
            Assert.Contains("'Pool-3' is not a valid name", output);
            Assert.Contains("added H : HiddenImagePoolObject", output);
            Assert.Contains("added T : TransientImagePoolObject", output);
            Assert.Contains("added HT : HiddenTransientImagePoolObject", output);
            Assert.Contains("cannot be created below Dev.", output);
            // A pool under an application makes the host load CmpBitmapPool into that application.
            Assert.Contains("load CmpBitmapPool (CmpBitmapPool, * (System)) into Dev.App", output);
            // hidden and transient pools load no library
            Assert.Equal(2, Regex.Matches(output, "load CmpBitmapPool").Count);
        }

        [Fact]
        public void FeatureSettingOffRefusesPoolsThroughTheRegisteredProvider()
        {
            var host = new TestHost();
            // While the setting is false, a top-level pool is refused; switching it back to true
            // lets Pool2 be added in the same run.
            string output = host.Run("new", "set feature-setting create-object/image-pool false", "add ImagePool Pool1",
                "set feature-setting create-object/image-pool true", "add ImagePool Pool2");
            // The listed provider name shows that the pool's own feature setting provider is the
            // one consulted.
            Assert.Contains("feature setting provider: " + Strings.ImagePoolFeatureSettingProvider_Name, output);
            Assert.Contains("cannot be created at the top level", output);
            Assert.DoesNotContain("added Pool1", output);
            Assert.Contains("added Pool2", output);
        }

        [Fact]
        public void GlobalPoolIsCreatedOnceAndCannotBeRemoved()
        {
            var host = new TestHost();
            // The second createglobalimagepool adds no second pool, and the remove fails with
            // CannotRemoveGlobalImagePoolObjectException, so "list" still shows exactly one global
            // pool.
            string output = host.Run("new", "batch imagepool createglobalimagepool", "batch imagepool createglobalimagepool",
                "remove GlobalImagePool", "list");
            Assert.Contains("error in remove: CannotRemoveGlobalImagePoolObjectException: " + Strings.CannotRemoveGlobalImagePoolObject, output);
            Assert.Single(Regex.Matches(output, "GlobalImagePool : GlobalImagePoolObject"));
            var pool = (IImagePoolObject)Pools.Read("GlobalImagePool");
            // The name check is case-sensitive: the lower-case spelling is rejected.
            Assert.True(pool.CheckName("GlobalImagePool"));
            Assert.False(pool.CheckName("globalimagepool"));
            Assert.False(pool.AcceptsTopLevel(Actions.Primary.Handle));
        }

        [Fact]
        public void SaveAndOpenKeepEveryPoolWithItsItems()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1", "add Device Dev", "add Application App Dev", "add ImagePool P2 Dev.App");
            // The third argument is the file id stored with the item; after reopening, item ids
            // run 1, 2 in the order the items were added.
            Pools.AddItem("Pool1", "a", "k1|a.png");
            Pools.AddItem("Pool1", "b", "k2|b.png");
            Pools.AddItem("Dev.App.P2", "c", "k3|c.png");
            string before = Dump("Pool1") + Dump("Dev.App.P2");
            host.Run("save", "close", "open");
            Assert.Equal("a|k1|a.png|1 b|k2|b.png|2 ", Dump("Pool1"));
            // The pool nested under Dev.App survives the round trip unchanged as well.
            Assert.Equal(before, Dump("Pool1") + Dump("Dev.App.P2"));
        }

        [Fact]
        public void OpenDropsObsoletePoolRenamesLegacyGlobalPoolAndDefaultsLaterFields()
        {
            var host = new TestHost();
            ObjectManager om = HostServices.ObjectManager;
            ProjectData project = om.CreateProject(System.IO.Path.Combine(host.Folder, "demo.project"), true);
            // The obsolete bitmap pool is stored so that "open" can be shown to drop it.
            om.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), new BitmapPoolObjectObsolete(), "BitmapPool", null);
            // The global pool is stored under the legacy name and must be listed as
            // GlobalImagePool after opening.
            om.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), new GlobalImagePoolObject(), Strings.GlobalBitmapPoolObject_Name, -1);
            Guid guid = om.AddObject(project.Handle, Guid.Empty, Guid.NewGuid(), new ImagePoolObject(), "Pool1", -1);
            IMetaObject mo = om.GetObjectToModify(project.Handle, guid);
            mo.AddProperty(new ImagePoolPropertiesObject { DownloadOnlyUsedImages = true, Internal = true, SymbolTextList = "Texts", DownloadByVisu = false });
            om.SetObject(mo);
            om.SaveProject(project, project.Path, new Version("3.4.4.0"));
            project.Close();

            string output = host.Run("open", "list");
            Assert.DoesNotContain("BitmapPool", output);
            Assert.Contains("  GlobalImagePool : GlobalImagePoolObject", output);
            var properties = (ImagePoolPropertiesObject)om.GetObjectToRead(Actions.Primary.Handle, Actions.FindObject("Pool1")).GetProperty(ImagePoolPropertiesObject.TypeGuid);
            Assert.True(properties.DownloadOnlyUsedImages);
            Assert.False(properties.Internal);
            Assert.Null(properties.SymbolTextList);
            Assert.True(properties.DownloadByVisu);
        }

        [Fact]
        public void ItemsStoredWithoutItemIdsGetUniqueOnes()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1");
            Pools.AddItem("Pool1", "a", "k1|a.png");
            Pools.AddItem("Pool1", "x", "k9|x.png");
            Pools.AddItem("Pool1", "b", "k2|b.png");
            IMetaObject mo = HostServices.ObjectManager.GetObjectToModify(Actions.Primary.Handle, Actions.FindObject("Pool1"));
            ((IImagePoolObject)mo.Object).Remove(((IImagePoolObject)mo.Object).GetImagePoolItemFromID("x"));
            HostServices.ObjectManager.SetObject(mo);
            Assert.Equal("a|k1|a.png|1 b|k2|b.png|3 ", Dump("Pool1"));
            HostServices.ObjectManager.SaveProject((ProjectData)Actions.Primary, System.IO.Path.Combine(host.Folder, "demo.project"), new Version("3.3.0.0"));
            host.Run("close", "open");
            Assert.Equal("a|k1|a.png|1 b|k2|b.png|2 ", Dump("Pool1"));
        }

        private static string Dump(string stPool)
        {
            var pool = (IImagePoolObject)Pools.Read(stPool);
            // The cast to ImagePoolItem reaches FileID and ItemId. Every entry ends with a space,
            // e.g. "a|k1|a.png|1 b|k2|b.png|2 ".
            return string.Concat(Enumerable.Range(0, pool.Count).Select(i => (ImagePoolItem)pool[i])
                .Select(item => item.ID + "|" + item.FileID + "|" + item.ItemId + " "));
        }
    }
}

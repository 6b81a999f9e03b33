/*
 * Checks the SVG support of the image pool: an SVG item in a pool, rendering through the
 * conversion service, the profile cache, and restarting the helper process. Static shortcuts reach
 * the object manager, engine and primary project of the environment TestHost started. Pixels are
 * compared within AssertColor's tolerance, and the helper processes are found through /proc, which
 * ties that test to Linux.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Host;
using PELTELOR.ElreVia.ImagePool;
using Xunit;

namespace ImagePool.Tests
{
    public class SvgTests
    {
        /// <summary>
        /// An 80 by 40 blue rectangle with a yellow circle of radius 15 at its centre, so corners
        /// read blue and the middle reads yellow at any scale.
        /// </summary>
        const string Logo = "<?xml version=\"1.0\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"80\" height=\"40\">"
            + "<rect width=\"80\" height=\"40\" fill=\"#0000ff\"/><circle cx=\"40\" cy=\"20\" r=\"15\" fill=\"#ffff00\"/></svg>";
        /// <summary>
        /// Both are empty 8 by 8 images; Tiny spreads its svg tag over two lines and Full has a
        /// '&gt;' inside an attribute value ahead of its baseProfile.
        /// </summary>
        const string Tiny = "<svg xmlns=\"http://www.w3.org/2000/svg\"\n version=\"1.2\" baseProfile=\"tiny\" width=\"8\" height=\"8\"/>";
        const string Full = "<svg xmlns=\"http://www.w3.org/2000/svg\" alt=\"a>b\" baseProfile=\"full\" width=\"8\" height=\"8\"/>";

        internal static IObjectManager8 ObjectMgr => HostServices.ObjectManager;
        internal static IEngine3 Engine => HostServices.Engine;
        /// <summary>
        /// Read anew at each use, so it follows a switch of the primary project.
        /// </summary>
        internal static int Project => Engine.Projects.PrimaryProject.Handle;

        /// <summary>Adds an item to the pool as an editor does: a copy to modify, stored back.</summary>
        internal static void AddItem(string stPool, string stID, string stFile)
        {
            // The value is "k", the pool's item count before the add, "|" and the file name; for
            // an empty pool and logo.svg it is k0|logo.svg.
            Pools.AddItem(stPool, stID, "k" + ((IImagePoolObject)Pools.Read(stPool)).Count + "|" + stFile);
        }

        static void AssertColor(Color expected, Color actual)
        {
            // Each channel must be within 39 of the expected one and alpha above 200, so an opaque
            // 30,30,230 passes for blue.
            Assert.True(Math.Abs(expected.R - actual.R) < 40 && Math.Abs(expected.G - actual.G) < 40 && Math.Abs(expected.B - actual.B) < 40 && actual.A > 200,
                "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void SvgItemGetsVectorImageInfoWithIntrinsicSizeAndThumbnail()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1");
            host.File("logo.svg", Encoding.UTF8.GetBytes(Logo));
            AddItem("Pool1", "Logo", "logo.svg");
            var pool = (IImagePoolObject)ObjectMgr.GetObjectToRead(Project, Actions.FindObject("Pool1")).Object;
            // The item's image info must be the vector kind, and its intrinsic size comes from the
            // SVG's width and height attributes.
            var info = Assert.IsAssignableFrom<IImageInfoVectorBased>(((IImagePoolItem3)pool[0]).ImageInfo);
            Assert.Equal("SVGBasedImageInfo", info.GetType().Name);
            Assert.Equal(new Size(80, 40), info.IntrinsicSize);
            var thumbnail = (Bitmap)pool[0].Image;
            // Pixel 1,1 of the 32 by 32 thumbnail lies in the blue corner and 16,16 at the centre,
            // inside the circle.
            Assert.Equal(new Size(32, 32), thumbnail.Size);
            AssertColor(Color.Blue, thumbnail.GetPixel(1, 1));
            AssertColor(Color.Yellow, thumbnail.GetPixel(16, 16));
            host.Run("close");
        }

        [Fact]
        public void RenderSvgThroughConversionService()
        {
            var host = new TestHost();
            string stFile = host.File("logo.svg", Encoding.UTF8.GetBytes(Logo));
            string stBad = host.File("bad.svg", Encoding.UTF8.GetBytes("no svg"));
            // Size 0 0 renders at the intrinsic 80x40 and 100 100 stretches to 100x100; keep
            // scales 80x40 by 100/80 to 100x50 and by 60/80 to 60x30; stream changes none of
            // these; bad.svg fails to parse.
            string output = host.Run("render-svg " + stFile + " 0 0 " + stFile + ".1.png",
                "render-svg " + stFile + " 100 100 " + stFile + ".2.png",
                "render-svg " + stFile + " 100 100 " + stFile + ".3.png keep",
                "render-svg " + stFile + " 60 60 " + stFile + ".4.png keep stream",
                "render-svg " + stFile + " 0 0 " + stFile + ".5.png stream",
                "render-svg " + stBad + " 10 10 " + stBad + ".png");
            Assert.Contains("at 80x40 to " + stFile + ".1.png", output);
            Assert.Contains("at 100x100 to " + stFile + ".2.png", output);
            Assert.Contains("at 100x50 to " + stFile + ".3.png", output);
            Assert.Contains("at 60x30 to " + stFile + ".4.png", output);
            Assert.Contains("at 80x40 to " + stFile + ".5.png", output);
            Assert.Contains("error in render-svg: Exception: SVG_E_PARSING_ERROR", output);
            using (var squeezed = new Bitmap(stFile + ".2.png"))
            {
                // In the stretched image the circle spans y from about 12 to 88 at x = 50, so row
                // 3 is blue and the centre yellow.
                AssertColor(Color.Blue, squeezed.GetPixel(50, 3));
                AssertColor(Color.Yellow, squeezed.GetPixel(50, 50));
            }
        }

        [Fact]
        public void TwoThreadsRenderDifferentSvgsAtOnce()
        {
            var host = new TestHost();
            string stRed = host.File("red.svg", Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"40\" height=\"30\"><rect width=\"40\" height=\"30\" fill=\"#ff0000\"/></svg>"));
            string stBlue = host.File("blue.svg", Encoding.UTF8.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"30\" height=\"40\"><rect width=\"30\" height=\"40\" fill=\"#0000ff\"/></svg>"));
            var service = new PELTELOR.ElreVia.ImagePool.SVG.VectorbasedConversionService();
            var failures = new System.Collections.Concurrent.ConcurrentQueue<string>();
            // Both threads share one service instance; each renders 100 times and queues wrong
            // sizes, colours or exceptions, which Assert.Empty checks on the test thread after
            // both threads join.
            Action<string, Size, Color> render = (stFile, size, color) =>
            {
                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        using (var image = (Bitmap)service.RenderVectorImageIntrinsicSize(stFile))
                        {
                            Color center = image.GetPixel(image.Width / 2, image.Height / 2), corner = image.GetPixel(image.Width - 1, image.Height - 1);
                            // Colours compare exactly by ToArgb, so a render of the other file's
                            // content or size is caught.
                            if (image.Size != size || center.ToArgb() != color.ToArgb() || corner.ToArgb() != color.ToArgb())
                                failures.Enqueue(Path.GetFileName(stFile) + ": " + image.Size + " " + center + " " + corner);
                        }
                    }
                    catch (Exception e)
                    {
                        failures.Enqueue(Path.GetFileName(stFile) + ": " + e.Message);
                    }
                }
            };
            var threads = new[] { new System.Threading.Thread(() => render(stRed, new Size(40, 30), Color.Red)), new System.Threading.Thread(() => render(stBlue, new Size(30, 40), Color.Blue)) };
            foreach (var thread in threads)
                thread.Start();
            foreach (var thread in threads)
                thread.Join();
            Assert.Empty(failures);
        }

        [Fact]
        public void ProfileCacheTellsProfilesAndForgetsOnChanges()
        {
            var host = new TestHost();
            host.Run("new", "add ImagePool Pool1");
            host.File("tiny.svg", Encoding.UTF8.GetBytes(Tiny));
            host.File("full.svg", Encoding.UTF8.GetBytes(Full));
            host.File("plain.svg", Encoding.UTF8.GetBytes("<html></html>"));
            // baseProfile tiny gives SVGTiny, full gives SVGFull, and a file with no svg element
            // gives SVGUnknown.
            string output = host.Run("svg-profile tiny.svg full.svg plain.svg");
            Assert.Contains("tiny.svg: SVGTiny", output);
            Assert.Contains("full.svg: SVGFull", output);
            Assert.Contains("plain.svg: SVGUnknown", output);

            // The files change; the cache keeps what it knew until a pool changes, the file
            // reference changes or the primary project switches.
            host.File("tiny.svg", Encoding.UTF8.GetBytes(Full));
            // The cache still answers SVGTiny for the rewritten file; storing Pool1 back as
            // modified clears it, so the new content reads SVGFull.
            Assert.Contains("tiny.svg: SVGTiny", host.Run("svg-profile tiny.svg"));
            ObjectMgr.SetObject(ObjectMgr.GetObjectToModify(Project, Actions.FindObject("Pool1")), true);
            Assert.Contains("tiny.svg: SVGFull", host.Run("svg-profile tiny.svg"));

            host.File("tiny.svg", Encoding.UTF8.GetBytes(Tiny));
            // Rewriting back to Tiny is again not seen until the file reference changes; marking
            // it embedded does that.
            Assert.Contains("tiny.svg: SVGFull", host.Run("svg-profile tiny.svg"));
            Engine.FileReferenceManager.GetExternalFile("svg|tiny.svg", Project, false).Embedded = true;
            Assert.Contains("tiny.svg: SVGTiny", host.Run("svg-profile tiny.svg"));

            Assert.Contains("full.svg: SVGFull", host.Run("svg-profile full.svg"));
            host.File("full.svg", Encoding.UTF8.GetBytes(Tiny));
            Assert.Contains("full.svg: SVGFull", host.Run("svg-profile full.svg"));
            // full.svg keeps its cached SVGFull after being rewritten until save, close and open
            // switch the primary project.
            Assert.Contains("full.svg: SVGTiny", host.Run("save", "close", "open", "svg-profile full.svg"));
            host.Run("close");
        }

        [Fact]
        public void ExitedHelperIsStartedAgain()
        {
            var host = new TestHost();
            string stFile = host.File("logo.svg", Encoding.UTF8.GetBytes(Logo));
            string stRender = "render-svg " + stFile + " 20 20 " + stFile + ".png";
            Assert.Contains("rendered", host.Run(stRender));
            // The first render starts exactly one helper child; after it is killed the next render
            // fails, and the one after starts a helper with a new process ID.
            Process helper = Helpers().Single();
            helper.Kill();
            helper.WaitForExit();
            Assert.Contains("error in render-svg", host.Run(stRender));
            Assert.Contains("rendered", host.Run(stRender));
            Assert.NotEqual(helper.Id, Helpers().Single().Id);
        }

        /// <summary>The SVG helper processes that this process started.</summary>
        static Process[] Helpers()
        {
            string stParent = Process.GetCurrentProcess().Id.ToString();
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit)).Where(d =>
            {
                try
                {
                    string stStat = File.ReadAllText("/proc/" + d + "/stat");
                    // The command name in /proc/<pid>/stat sits in parentheses and may hold
                    // spaces, so fields are split after the last ')' and its space; field 1 of the
                    // rest is the parent process ID.
                    return stStat.Substring(stStat.LastIndexOf(')') + 2).Split(' ')[1] == stParent
                        && File.ReadAllText("/proc/" + d + "/cmdline").Contains("SVGProxy.exe");
                }
                catch (IOException)
                {
                    // A process may exit between listing /proc and reading its files; such entries
                    // are skipped.
                    return false;
                }
            }).Select(d => Process.GetProcessById(int.Parse(d))).ToArray();
        }
    }
}

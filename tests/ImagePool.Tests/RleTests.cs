/*
 * Checks RLE compression of pool images as done through the pool editor's file dialog.
 * RunCompressing starts a project whose target setting turns compression on and opens Pool1's
 * editor before the test's own actions. Picture writes PNG inputs, and End closes everything and
 * turns the setting off again, from a finally block where a test needs it. ReadRle8 parses the BMP
 * that compression produces into palette indices, and Nearest works out the expected index for a
 * colour, so single pixels can be checked.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PELTELOR.ElreVia.Core.External;
using Xunit;

namespace ImagePool.Tests
{
    /// <summary>RLE compression of pool images, with the target setting imagepool\rlecompression on.</summary>
    public class RleTests
    {
        /// <summary>Runs the actions on a new project whose device compresses pool images, with the pool open in its editor.</summary>
        private static string RunCompressing(TestHost host, params string[] actions)
        {
            // The target setting is set before the pool is added, and the test's actions are
            // appended after the editor is open.
            return host.Run(new[] { "close-editors", "new", "set target-setting imagepool\\rlecompression true", "add ImagePool Pool1", "open-editor Pool1" }.Concat(actions).ToArray());
        }

        private static void End(TestHost host)
        {
            host.Run("close-editors", "close", "set target-setting imagepool\\rlecompression false", "image-colors");
        }

        internal static string Picture(TestHost host, string stName, int nWidth, int nHeight, Func<int, int, Color> color)
        {
            // Writes into the host's folder and returns the full path, which the dialog actions
            // take as FilePath.
            string stPath = Path.Combine(host.Folder, stName);
            using (var bitmap = new Bitmap(nWidth, nHeight))
            {
                for (int y = 0; y < nHeight; y++)
                    for (int x = 0; x < nWidth; x++)
                        bitmap.SetPixel(x, y, color(x, y));
                bitmap.Save(stPath, ImageFormat.Png);
            }
            return stPath;
        }

        /// <summary>The palette indices of an RLE8 BMP, checking its header on the way: [row from the top, column].</summary>
        private static byte[,] ReadRle8(string stPath, int nWidth, int nHeight, out int[] palette)
        {
            byte[] d = File.ReadAllBytes(stPath);
            // These checks follow the BMP header layout: file size at offset 2, width and height
            // at 18 and 22, 8 bits per pixel at 28 and compression at 30.
            Assert.Equal("BM", ((char)d[0]).ToString() + (char)d[1]);
            Assert.Equal(d.Length, BitConverter.ToInt32(d, 2));
            Assert.Equal(new[] { nWidth, nHeight }, new[] { BitConverter.ToInt32(d, 18), BitConverter.ToInt32(d, 22) });
            Assert.Equal(8, BitConverter.ToInt16(d, 28));
            Assert.Equal(1, BitConverter.ToInt32(d, 30)); // BI_RLE8
            // 256 palette colours at offset 46; the pixel data then starts after 14 + 40 + 1024 =
            // 1078 bytes.
            Assert.Equal(256, BitConverter.ToInt32(d, 46));
            Assert.Equal(14 + 40 + 256 * 4, BitConverter.ToInt32(d, 10));
            // Palette entries are stored blue, green, red, reserved; read as a little-endian int
            // and masked, each becomes 0xRRGGBB.
            palette = Enumerable.Range(0, 256).Select(i => BitConverter.ToInt32(d, 54 + i * 4) & 0xFFFFFF).ToArray();
            var pixels = new byte[nHeight, nWidth];
            // A positive height means the rows are stored bottom-up, so decoding starts at the
            // last row and at offset 1078.
            int nX = 0, nY = nHeight - 1, n = 1078;
            while (true)
            {
                // Every RLE8 record starts with a count byte and a value byte.
                int nCount = d[n++], nValue = d[n++];
                // An encoded run: bytes 05 03 write five pixels of palette index 3.
                if (nCount > 0)
                    for (int k = 0; k < nCount; k++) pixels[nY, nX++] = (byte)nValue;
                else if (nValue == 0) { nX = 0; nY--; }
                else if (nValue == 1) break;
                else if (nValue == 2) { nX += d[n++]; nY -= d[n++]; }
                else
                {
                    // Absolute mode: 00 03 a b c copies three literal indices, followed by one pad
                    // byte because runs are padded to an even length.
                    for (int k = 0; k < nValue; k++) pixels[nY, nX++] = d[n++];
                    n += nValue & 1;
                }
            }
            return pixels;
        }

        private static int Nearest(int[] palette, Color color)
        {
            // Squared RGB distance; ThenBy makes ties go to the lowest index, so two equal palette
            // entries give the earlier one.
            Func<int, int> distance = p => Square(((p >> 16) & 0xFF) - color.R) + Square(((p >> 8) & 0xFF) - color.G) + Square((p & 0xFF) - color.B);
            return Enumerable.Range(0, palette.Length).OrderBy(i => distance(palette[i])).ThenBy(i => i).First();
        }

        private static int Square(int n) { return n * n; }

        [Fact]
        public void FileCellCompressesThroughTheDialogIntoALinkedRleBmp_CancelKeepsTheRow()
        {
            var host = new TestHost();
            // The gradient stays in range: red reaches 230 at x = 23 and green 220 at y = 11.
            string stPng = Picture(host, "logo.png", 24, 12, (x, y) => Color.FromArgb(x * 10, y * 20, 100));
            string stRed = Picture(host, "red.png", 4, 4, (x, y) => Color.Red);
            string output;
            IFileReference reference;
            try
            {
                // The first dialog compresses the PNG and prints its texts, and "edit 0 1" opens
                // the file cell of the first row. The second dialog is cancelled, and the list
                // that follows must show the same row.
                output = RunCompressing(host, "dialog FilePath=" + stPng + " CreateAndLoadImagesMemory() texts ok", "edit 0 1", "list",
                    "dialog FilePath=" + stRed + " cancel", "edit 0 1", "list");
                // The produced BMP is a linked external file that is never updated automatically.
                reference = SvgTests.Engine.FileReferenceManager.GetExternalFile(Regex.Match(output, @"\w+\|logoRLE\.bmp").Value, SvgTests.Engine.Projects.PrimaryProject.Handle, false);
                Assert.Equal(AutoUpdateMode.Never, reference.AutoUpdateMode);
            }
            finally
            {
                End(host);
            }
            Assert.Matches(@"columns: ID \| File name \| Image\r?\n", output);
            // The dialog shows the sizes of the original and the compressed file in bytes, and 24
            // by 12 for both.
            Assert.Contains("_lbSizeOriginal: " + new FileInfo(stPng).Length + " Bytes", output);
            Assert.Contains("_lbSizeRLE: " + new FileInfo(Path.Combine(host.Folder, "logoRLE.bmp")).Length + " Bytes", output);
            Assert.Equal(2, Regex.Matches(output, "_lbDimension(Original|RLE): Width=24, Height=12").Count);
            // Both lists show the same linked, found file, and no RLE file was written for the
            // cancelled red image.
            string[] rows = Regex.Matches(output, @"    logoRLE \| (\w+\|logoRLE\.bmp) \| linked \| found").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Equal(rows[0], rows[1]);
            Assert.False(File.Exists(Path.Combine(host.Folder, "redRLE.bmp")));
        }

        [Fact]
        public void RleNameDropsAnExtensionOfAnyLength()
        {
            var host = new TestHost();
            // A four-letter extension must be dropped just like a three-letter one, giving
            // photoRLE.bmp.
            string stJpeg = Path.Combine(host.Folder, "photo.jpeg");
            using (Image image = Image.FromFile(Picture(host, "pic.png", 6, 4, (x, y) => Color.FromArgb(x * 40, y * 60, 90))))
                image.Save(stJpeg, ImageFormat.Jpeg);
            string output;
            try
            {
                output = RunCompressing(host, "dialog FilePath=" + stJpeg + " ok", "edit 0 1", "list");
            }
            finally
            {
                End(host);
            }
            Assert.Matches(@"    photoRLE \| \w+\|photoRLE\.bmp \| linked \| found", output);
            // Only the header checks matter here, so the pixels and palette are discarded.
            ReadRle8(Path.Combine(host.Folder, "photoRLE.bmp"), 6, 4, out _);
        }

        [Fact]
        public void AFailedWriteOfTheRleFileIsReportedAndCancels()
        {
            var host = new TestHost();
            string stPng = Picture(host, "locked.png", 4, 4, (x, y) => Color.Red);
            // A file that already exists under the RLE name is held open with FileShare.None, so
            // the write fails; an error is shown and no row is added.
            string stRle = host.File("lockedRLE.bmp", new byte[] { 1, 2, 3 });
            string output;
            using (new FileStream(stRle, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                try
                {
                    output = RunCompressing(host, "dialog FilePath=" + stPng + " ok", "edit 0 1", "list");
                }
                finally
                {
                    End(host);
                }
            }
            Assert.Matches(@"message: Error: .*lockedRLE\.bmp", output);
            Assert.DoesNotContain("lockedRLE |", output);
        }

        [Fact]
        public void RleBmpHoldsNearestPaletteColours_RestrictedAndDithered()
        {
            var host = new TestHost();
            // All channels stay in range: red reaches 250 at x = 10, green 200 at y = 5, and blue
            // falls to 55 at x = 10.
            Func<int, int, Color> colors = (x, y) => Color.FromArgb(x * 25, y * 40, 255 - x * 20);
            string stPicture = Picture(host, "pic.png", 11, 6, colors);
            string stDark = Picture(host, "dark.png", 5, 3, (x, y) => Color.FromArgb(40, 0, 0));
            string stPlain = Picture(host, "plain.png", 8, 8, (x, y) => Color.FromArgb(120, 60, 200));
            // Without dithering every pixel must hold the nearest palette colour. With dithering,
            // the plain colour is spread over more than one index.
            RunCompressing(host, "dialog FilePath=" + stPicture + " _cbDithering.Checked=false ok", "edit 0 1",
                "dialog FilePath=" + stPlain + " _cbDithering.Checked=true ok", "edit 1 1");
            End(host);
            int[] palette;
            byte[,] pixels = ReadRle8(Path.Combine(host.Folder, "picRLE.bmp"), 11, 6, out palette);
            for (int y = 0; y < 6; y++)
                for (int x = 0; x < 11; x++)
                    Assert.Equal(Nearest(palette, colors(x, y)), pixels[y, x]);
            Assert.True(ReadRle8(Path.Combine(host.Folder, "plainRLE.bmp"), 8, 8, out palette).Cast<byte>().Distinct().Count() > 1);

            // The image colours are restricted to white and red, which become the first two
            // palette entries. Dark red (40,0,0) lies 215² from red and much further from white,
            // so every pixel gets index 1.
            string output = RunCompressing(host, "image-colors FFFFFF FF0000", "dialog texts FilePath=" + stDark + " ok", "edit 0 1");
            End(host);
            Assert.Contains("_cbDithering: Dithering (checked)", output);
            pixels = ReadRle8(Path.Combine(host.Folder, "darkRLE.bmp"), 5, 3, out palette);
            Assert.Equal(new[] { 0xFFFFFF, 0xFF0000 }, palette.Take(2));
            Assert.All(pixels.Cast<byte>(), b => Assert.Equal(1, b));
        }
    }
}

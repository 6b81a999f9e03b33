// Stand-in of the SVG helper process: one renderer, a document opened with the Svg package.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Xml;
using PELTELOR.ElreVia.SVGRendererCommon;
using Svg;

namespace PELTELOR.ElreVia.SVGProxy
{
    internal sealed class SvgRenderException : Exception
    {
        internal readonly SVGErrorCodes Code;

        internal SvgRenderException(SVGErrorCodes code, string message) : base(message)
        {
            Code = code;
        }
    }

    internal sealed class SvgRenderer
    {
        private readonly SvgDocument _doc;
        /// <summary>The document's own size in pixels; empty when it has none.</summary>
        private readonly SizeF _intrinsic;
        private Size _prepared;

        internal SvgRenderer(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !File.Exists(path))
                throw new SvgRenderException(SVGErrorCodes.InvalidPath, "no such file: " + path);
            try
            {
                File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                throw new SvgRenderException(SVGErrorCodes.FileAccessFailed, e.Message);
            }
            try
            {
                _doc = SvgDocument.Open<SvgDocument>(path);
                _intrinsic = _doc.GetDimensions();
            }
            catch (XmlException e)
            {
                throw new SvgRenderException(SVGErrorCodes.ParsingError, e.Message);
            }
            catch (Exception e)
            {
                throw new SvgRenderException(SVGErrorCodes.SvgError, e.Message);
            }
            if (_doc == null)
                throw new SvgRenderException(SVGErrorCodes.SvgError, "not an SVG document");
            if (!(_intrinsic.Width > 0 && _intrinsic.Height > 0) || float.IsInfinity(_intrinsic.Width) || float.IsInfinity(_intrinsic.Height))
                _intrinsic = SizeF.Empty;
        }

        internal Size IntrinsicSize()
        {
            if (_intrinsic.IsEmpty)
                throw new SvgRenderException(SVGErrorCodes.CouldNotDetermineDimensions, "document has no size");
            return new Size(Pixels(_intrinsic.Width), Pixels(_intrinsic.Height));
        }

        /// <summary>Isotropic: the largest size of the document's aspect ratio that fits into sz.</summary>
        internal void Prepare(Size sz, bool isotropic)
        {
            if (sz.Width <= 0 || sz.Height <= 0)
                throw new SvgRenderException(SVGErrorCodes.InvalidParameter, "bad size " + sz);
            if (isotropic)
            {
                IntrinsicSize();
                float scale = Math.Min(sz.Width / _intrinsic.Width, sz.Height / _intrinsic.Height);
                sz = new Size(Pixels(_intrinsic.Width * scale), Pixels(_intrinsic.Height * scale));
            }
            _prepared = sz;
        }

        internal Size PreparedSize()
        {
            if (_prepared.IsEmpty)
                throw new SvgRenderException(SVGErrorCodes.NotPrepared, "not prepared");
            return _prepared;
        }

        /// <summary>
        /// Draws the document stretched to the prepared size and writes it, top row first, into the
        /// top left corner of the shared 32bpp ARGB bitmap of shmSize (rows of shmSize.Width*4 bytes).
        /// </summary>
        internal void Render(MemoryMappedViewAccessor shm, Size shmSize)
        {
            Size sz = PreparedSize();
            if (sz.Width > shmSize.Width || sz.Height > shmSize.Height)
                throw new SvgRenderException(SVGErrorCodes.InvalidParameter, "shared image smaller than " + sz);
            using (Bitmap bmp = new Bitmap(sz.Width, sz.Height, PixelFormat.Format32bppArgb))
            {
                try
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        if (!_intrinsic.IsEmpty)
                            g.ScaleTransform(sz.Width / _intrinsic.Width, sz.Height / _intrinsic.Height);
                        _doc.Draw(g);
                    }
                }
                catch (Exception e)
                {
                    throw new SvgRenderException(SVGErrorCodes.SvgError, e.Message);
                }
                BitmapData data = bmp.LockBits(new Rectangle(Point.Empty, sz), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    byte[] row = new byte[sz.Width * 4];
                    for (int y = 0; y < sz.Height; y++)
                    {
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                        shm.WriteArray((long)y * shmSize.Width * 4, row, 0, row.Length);
                    }
                }
                catch (Exception e)
                {
                    throw new SvgRenderException(SVGErrorCodes.SavingFailed, e.Message);
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }
        }

        private static int Pixels(float value)
        {
            return Math.Max(1, (int)Math.Round(value));
        }
    }
}

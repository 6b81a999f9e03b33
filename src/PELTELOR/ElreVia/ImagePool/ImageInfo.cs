/*
 * Three IImageInfo implementations wrap the outcome of loading a pool image. ErrorImageInfo
 * carries a failure as an exception and has no image, RasterBasedImageInfo owns a bitmap, and
 * SVGBasedImageInfo renders a vector source on demand through an SVG renderer wrapper. The raster
 * and SVG variants keep a disposed flag. After Dispose, image access throws
 * ObjectDisposedException, while ImageAccessException returns a new one instead of throwing, so
 * callers can test availability without catching. Dispose releases the image or renderer each
 * instance holds.
 */
using System;
using System.Diagnostics;
using System.Drawing;

namespace PELTELOR.ElreVia.ImagePool
{
    internal class ErrorImageInfo : IImageInfo
    {
        readonly Exception _ex;

        internal ErrorImageInfo(String errorMsg)
        {
            Debug.Assert(errorMsg != null, "errorMsg != null");

            if (errorMsg == null)
            {
                throw new ArgumentNullException("errorMsg");
            }

            // Wraps the message in a plain Exception, so both constructors report the failure
            // through ImageAccessException.
            _ex = new Exception(errorMsg);
        }

        internal ErrorImageInfo(Exception ex)
        {
            Debug.Assert(ex != null, "ex != null");

            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            _ex = ex;
        }

        #region IImageInfo Members

        public Image Image
        {
            get { return null; }
        }

        public Exception ImageAccessException
        {
            get { return _ex; }
        }

        public void Dispose()
        {
            // intentionally empty
        }

        #endregion
    }

    internal class RasterBasedImageInfo : IImageInfo
    {
        readonly Image _img;

        internal RasterBasedImageInfo(Image img)
        {
            Debug.Assert(img != null, "img != null");

            if (img == null)
            {
                throw new ArgumentNullException("img");
            }

            _img = img;
        }

        #region IImageInfo Members

        public Image Image
        {
            get 
            {
                CheckDisposed();
                return _img; 
            }
        }

        public Exception ImageAccessException
        {
            get 
            {
                if (disposed)
                {
                    return new ObjectDisposedException("RasterBasedImageInfo");
                }

                return null; 
            }
        }

        public void Dispose()
        {
            _img.Dispose();
            disposed = true;
        }

        #endregion

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("RasterBasedImageInfo");
            }
        }

        /// <summary>
        /// Set only by Dispose; Image and ImageAccessException both check it.
        /// </summary>
        private bool disposed = false;
    }

    internal class SVGBasedImageInfo : IImageInfoVectorBased
    {
        readonly PELTELOR.ElreVia.ImagePool.SVG.ISVGRendererWrapper _svg;
        /// <summary>
        /// Cached on the first IntrinsicSize read. The cache is tested before CheckDisposed, so a
        /// cached size is still returned after disposal.
        /// </summary>
        private Size? _intrinsicSize = null;
        /// <summary>
        /// The 32x32 rendering, created lazily by Image and disposed together with the wrapper.
        /// </summary>
        private Image _iconicImage = null;
        private bool disposed = false;

        internal SVGBasedImageInfo(PELTELOR.ElreVia.ImagePool.SVG.ISVGRendererWrapper svg)
        {
            Debug.Assert(svg != null, "svg != null");

            if (svg == null)
            {
                throw new ArgumentNullException("svg");
            }

            _svg = svg;
        }

        #region IImageInfoVectorBased Members

        public Image RenderImage(Size size, ImageScalingMode scalingMode)
        {
            CheckDisposed();

            // Only RespectAspectRatio passes true to Prepare; every other mode, such as Squeeze,
            // passes false.
            _svg.Prepare(size, scalingMode == ImageScalingMode.RespectAspectRatio);
            return _svg.RenderToImage();
        }

        public Image RenderIntriniscSize()
        {
            CheckDisposed();

            _svg.PrepareIntrinsic();
            return _svg.RenderToImage();
        }

        public Size IntrinsicSize
        {
            get
            {
                if (_intrinsicSize.HasValue)
                {
                    return _intrinsicSize.Value;
                }

                CheckDisposed();

                _intrinsicSize = _svg.GetIntrinsicSize();
                return _intrinsicSize.Value;
            }
        }

        #endregion

        #region IImageInfo Members

        public Image Image
        {
            get 
            {
                CheckDisposed();

                if (_iconicImage == null)
                {
                    // Rendered once at 32x32 with Squeeze scaling, then reused on later reads.
                    _iconicImage = RenderImage(new Size(32, 32), ImageScalingMode.Squeeze);
                }

                return _iconicImage; 
            }
        }

        public Exception ImageAccessException
        {
            get 
            {
                if (disposed)
                {
                    return new ObjectDisposedException("SVGBasedImageInfo");
                }

                return null; 
            }
        }

        public void Dispose()
        {
            _svg.Dispose();

            if (_iconicImage != null)
            {
                _iconicImage.Dispose();
            }

            disposed = true;
        }

        #endregion

        private void CheckDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SVGBasedImageInfo");
            }
        }
    }
}

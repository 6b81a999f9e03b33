using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Utilities;




namespace PELTELOR.ElreVia.ImagePool.SVG
{
	/// <summary>
	/// Owns one native renderer handle. Dispose destroys it on the calling thread, while the
	/// finalizer posts destruction to the thread that owns s_invoker's control.
	/// </summary>
	internal class SVGRendererWrapper : IDisposable
	{
		#region statics

		/// <summary>
		/// Created when the type is first used, so its control belongs to that thread.
		/// </summary>
		private static SafePrimaryThreadInvoker s_invoker = new SafePrimaryThreadInvoker();
		
        #endregion


		#region construction
		
		internal SVGRendererWrapper(string fileName)
		{
			_svgWrapper = PInvokeSVGRenderer.SVGCheckedRendererCreate(fileName);
		}
		
		/// <summary>
		/// The temp file is deleted in finally whether or not creation succeeds. The renderer must
		/// therefore be done with the file once create returns.
		/// </summary>
		internal SVGRendererWrapper(Stream stream)
		{
			string tempFile = Path.GetTempFileName();

			try
			{
				//write the stream to file, SVGRenderer.SVGCheckedRendererCreate() does not work with streams
				using (AuthFileStream output = new AuthFileStream(tempFile, FileMode.Create))
				{
					ImagePoolUtilities.CopyStream(stream, output);
				}

				_svgWrapper = PInvokeSVGRenderer.SVGCheckedRendererCreate(tempFile);
			}
			finally
			{
				AuthFile.Delete(tempFile);
			}
		}
		#endregion construction


		#region methods

		/// <summary>
		/// Holds the handle by value, because Dispose zeroes _svgWrapper right after posting the
		/// call.
		/// </summary>
		private class Disposer
		{
			private IntPtr _toDispose;

			internal Disposer(IntPtr toDispose)
			{
				_toDispose = toDispose;
			}
			
			internal void Dispose()
			{
				// The native library may have been shut down since this call was posted.
				if (! SVGInitialization.Singleton.SVGRendererIsShutdown)
					PInvokeSVGRenderer.SVGRendererDestroy(_toDispose);
			}
		}

		internal Size GetIntrinsicSize()
		{
			int w,h;
			
			PInvokeSVGRenderer.SVGCheckedRendererGetIntrinsicSize(_svgWrapper, out w, out h);
			
			return new Size(w, h);
		}
		
		internal void PrepareIntrinsic()
		{
			PInvokeSVGRenderer.SVGRendererPrepareIntrinsicSize(_svgWrapper);
		}
		
		internal void Prepare(Size sz, bool isotropic)
		{
			PInvokeSVGRenderer.SVGRendererPrepare(
														_svgWrapper, 
														sz.Width, 
														sz.Height, 
														(isotropic ? PInvokeSVGRenderer.SCALING_ISOTROPIC : PInvokeSVGRenderer.SCALING_ANISOTROPIC)
												);
		}
		
		internal Size PreparedSize()
		{
			int w,h;
			PInvokeSVGRenderer.SVGRendererGetPreparedSize(_svgWrapper, out w, out h);
			return new Size(w,h);
		}
		

		/// <summary>
		/// The output size is the prepared size, so Prepare or PrepareIntrinsic must run first.
		/// </summary>
		internal Image RenderToImage()
		{
			Size preparedSize = PreparedSize();
			Bitmap result = new Bitmap(preparedSize.Width, preparedSize.Height, PixelFormat.Format32bppArgb);
			
			// Renders into a separate GDI bitmap, then draws its pixels onto result through a
			// Bitmap that shares the GDI bits. For that reason temp must be disposed before hbmp
			// is deleted.
			IntPtr hbmp = result.GetHbitmap(Color.Transparent);
			PInvokeSVGRenderer.SVGRendererRenderToBitmap(_svgWrapper, hbmp, 0,0);
			
			//see GDI, http://en.csharp-online.net/GDI%2B_Page_Program_Using
			BitmapHandlingNative.BITMAP bmp = new BitmapHandlingNative.BITMAP();
			BitmapHandlingNative.GetObjectBitmap(hbmp, Marshal.SizeOf(bmp), ref bmp); 
			using (Bitmap temp = new Bitmap(bmp.bmWidth, bmp.bmHeight, bmp.bmWidthBytes, PixelFormat.Format32bppArgb, bmp.bmBits)) 
			{
				using(Graphics g = Graphics.FromImage(result))
				{
					g.DrawImageUnscaled(temp, new Point(0,0));
				}
			}
			// hbmp is a GDI object separate from result and is not freed by disposing result.
			BitmapHandlingNative.DeleteObject(hbmp);
			
			return result;
		}

		#endregion methods
		
		#region members

		private IntPtr _svgWrapper;
		private bool _disposed;
		
		~SVGRendererWrapper()
		{
			Dispose(false);
		}
		
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }



		/// <summary>
		/// _disposed makes repeated calls do nothing. A finalizer running after
		/// SVGRendererIsShutdown is set only clears the handle, since the native library is already
		/// shut down.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (! _disposed)
			{
				if (disposing)
				{
					PInvokeSVGRenderer.SVGRendererDestroy(_svgWrapper);
				}
				else if (! SVGInitialization.Singleton.SVGRendererIsShutdown)
				{
					//since finalization is called from unmanaged C++ code (COM) by a finalizer thread external to ElreVia
					//we have to use the main thread for communication with SVGRenderer.dll
					//Note that we cannot use a ElreVia-main thread here since Dispose is not guaranteed to be called within the main thread

					Disposer disposer = new Disposer(_svgWrapper);

					s_invoker.InvokeInPrimaryThread(disposer.Dispose);
				}
				
				_svgWrapper =  IntPtr.Zero;
				_disposed = true;
			}
		}
		
		
		private class SafePrimaryThreadInvoker
		{
			private Control _eventControl;

			internal SafePrimaryThreadInvoker()
			{
				_eventControl = new Control("SVG Event synchronizer", 0, 0, 0, 0);
				_eventControl.CreateControl();
				_eventControl.Visible = false;
			}

			/// <summary>
			/// BeginInvoke does not wait, so the finalizer thread is never blocked on the primary
			/// thread. InvalidOperationException is swallowed only once the control's handle is
			/// gone.
			/// </summary>
			internal void InvokeInPrimaryThread(Action act)
			{
				Debug.Assert(act != null, "act != null");
		
				try
				{
					_eventControl.BeginInvoke(act);
				}
				catch (InvalidOperationException)
				{
					//see help for Control.InvokeRequired
					//handles can be vanish without notification
					//so we are simply keeping ElreVia stable during shutdown
					if (_eventControl.Created)
						throw;
				}
			}
		}

		#endregion members
	}
}

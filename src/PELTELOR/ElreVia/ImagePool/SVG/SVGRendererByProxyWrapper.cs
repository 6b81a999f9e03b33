/*
 * Renders SVG files through a separate helper process so that the SVG rendering runs outside this
 * process. Each wrapper holds a handle to a renderer created inside that process. Before
 * rendering, a caller must call Prepare or PrepareIntrinsic, which records the output size.
 * RenderToImage then has the process draw into a bitmap in shared memory and copies the result
 * into a managed Bitmap. One static SVGProxy owns the process connection, the shared bitmap and a
 * lock that serialises every exchange, so all wrappers share a single helper process.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PELTELOR.ElreVia;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.SVGRendererCommon;
using PELTELOR.ElreVia.Utilities;

using Gdi32 = PELTELOR.ElreVia.PInvoke.Gdi32;

namespace PELTELOR.ElreVia.ImagePool.SVG
{
    /// <summary>
    /// Wraps one renderer instance living in the helper process. Every public member except Dispose
    /// throws ObjectDisposedException once the wrapper is disposed.
    /// </summary>
    internal class SVGRendererByProxyWrapper : ISVGRendererWrapper, IDisposable
    {
        /// <summary>
        /// Static, so every wrapper talks to the same helper process and the same shared bitmap.
        /// </summary>
        private static readonly SVGProxy s_proxy = new SVGProxy();

        private readonly SVGProxyRendererInstance _svg;
        /// <summary>
        /// Stays Size.Empty until Prepare or PrepareIntrinsic runs, so rendering before either asks
        /// for a zero-sized image.
        /// </summary>
        private Size _preparedSize;
        private bool _disposed;

        internal SVGRendererByProxyWrapper(string fileName)
        {
            // The helper process receives only a path, so it opens the file itself.
            s_proxy.RendererCreate(fileName, out _svg);
        }

        /// <summary>
        /// The helper process accepts only file paths, so the stream is first copied to a temporary
        /// file.
        /// </summary>
        internal SVGRendererByProxyWrapper(Stream stream)
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                using (AuthFileStream fs = new AuthFileStream(tempFile, FileMode.Create))
                {
                    ImagePoolUtilities.CopyStream(stream, fs);
                }
                s_proxy.RendererCreate(tempFile, out _svg);
            }
            finally
            {
                // The temporary file is deleted in finally, after RendererCreate has either
                // returned or thrown.
                AuthFile.Delete(tempFile);
            }
        }

        public Size GetIntrinsicSize()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            return s_proxy.RendererGetIntrinsicSize(_svg);
        }

        public void PrepareIntrinsic()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            // The intrinsic size is read back separately after preparing, because the prepare
            // command itself returns only a status code.
            s_proxy.RendererPrepareIntrinsicSize(_svg);
            _preparedSize = s_proxy.RendererGetPreparedSize(_svg);
        }

        public void Prepare(Size sz, bool isotropic)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            s_proxy.RendererPrepare(_svg, sz, isotropic);
            // With isotropic scaling the process may pick a size that differs from sz to keep the
            // aspect ratio, so the actual size is read back. Otherwise the requested size is used
            // unchanged.
            if (isotropic)
                _preparedSize = s_proxy.RendererGetPreparedSize(_svg);
            else
                _preparedSize = sz;
        }

        public Size PreparedSize()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            return _preparedSize;
        }

        public Image RenderToImage()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            // The size is copied before the lock is taken, so the whole render uses one consistent
            // value.
            Size sz = _preparedSize;
            // All instances share one bitmap, so its growth, clearing, rendering and copy run under
            // the proxy's lock as one step.
            lock (s_proxy._lock)
            {
                // The shared bitmap only grows. It can end up larger than sz, which is why just
                // the top-left sz rectangle is copied below.
                s_proxy.AssureImageSize(sz, _svg.ProcessId);
                Rectangle rect = new Rectangle(Point.Empty, sz);
                // Resets every pixel, so content from an earlier, larger render cannot show
                // through around this image.
                s_proxy.ClearNativeBitmap();
                // The ProcCall inside takes s_proxy._lock again. C# locks are reentrant on the
                // same thread, so this nesting does not deadlock.
                s_proxy.RendererRenderToSharedImage(_svg);
                Bitmap result = new Bitmap(sz.Width, sz.Height, PixelFormat.Format32bppArgb);
                // The wrapping Bitmap points straight into shared memory. It is disposed before
                // the lock is released, so it is never used after the shared bitmap is replaced.
                using (Bitmap nativeBmp = s_proxy.CreateNativeBitmap())
                {
                    using (Graphics g = Graphics.FromImage(result))
                    {
                        // SourceCopy writes the source pixels, alpha included, without blending
                        // them onto the new bitmap's contents.
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.CompositingQuality = CompositingQuality.HighSpeed;
                        g.SmoothingMode = SmoothingMode.HighSpeed;
                        g.DrawImage(nativeBmp, rect, rect, GraphicsUnit.Pixel);
                    }
                }
                // The result is a separate managed copy, so later renders into the shared bitmap
                // do not change it.
                return result;
            }
        }

        ~SVGRendererByProxyWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Once the engine is exiting, no command is sent, because the connection may already be
        /// shut down. The disposing flag is not used, so the finalizer and Dispose follow the same
        /// path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (!s_proxy.IsShutdown && _svg != null)
                    s_proxy.RendererDispose(_svg);
                _disposed = true;
            }
        }

        /// <summary>
        /// Pairs a renderer handle with the id of the process that created it. This lets calls
        /// detect a handle that belongs to a helper process that has since been replaced.
        /// </summary>
        class SVGProxyRendererInstance
        {
            private readonly ulong _svgRendererHandle;
            private readonly int _processId;

            internal SVGProxyRendererInstance(ulong handle, int processId)
            {
                _svgRendererHandle = handle;
                _processId = processId;
            }

            internal ulong Handle
            {
                get { return _svgRendererHandle; }
            }

            internal int ProcessId
            {
                get { return _processId; }
            }
        }

        /// <summary>
        /// Owns the connection to the helper process and the shared bitmap. Each command is written
        /// as a uint command id followed by its arguments and a flush, then answered with a uint
        /// result code. Lost processes are restarted lazily on the next call.
        /// </summary>
        class SVGProxy
        {
            private const int UndefinedProcessId = -1;
            private SVGProxyConnection _connection;
            private SharedBitmap _sharedBmp;
            /// <summary>
            /// The initial size of the shared bitmap. AssureImageSize only ever enlarges it.
            /// </summary>
            private Size _currentImageSize = new Size(500, 500);
            /// <summary>
            /// Guards the connection and the shared bitmap. It is internal so that RenderToImage
            /// can hold it across several proxy calls.
            /// </summary>
            internal readonly object _lock = new object();
            private bool _shutdown;

            internal SVGProxy()
            {
                // Hooks engine shutdown so the helper process is told to quit, and later Dispose
                // calls skip sending any commands.
                APEnvironment.Engine.Exiting += OnEngineExiting;
            }

            private void OnEngineExiting()
            {
                // Set before the connection is closed, so a Dispose running at the same time stops
                // sending commands as early as possible.
                _shutdown = true;
                try
                {
                    // Any failure here is swallowed, so engine shutdown continues even if the
                    // process is already gone.
                    if (_connection != null)
                        ShutdownConnection();
                }
                catch (Exception)
                {
                }
            }

            internal bool IsShutdown
            {
                get
                {
                    return _shutdown;
                }
            }

            internal void ShutdownProcess()
            {
                try
                {
                    if (_connection != null)
                    {
                        // Unlike ShutdownConnection, this waits for and checks the process's reply
                        // before dropping the connection.
                        WriteCommandId(ProxyCommandId.Shutdown);
                        _connection.FlushWriter();
                        CheckResult();
                        _connection = null;
                    }
                }
                catch
                {
                }
            }

            internal void RendererCreate(string fileName, out SVGProxyRendererInstance renderer)
            {
                ulong locRenderer = 0;
                int locProcessId = UndefinedProcessId;
                ProcCall(() =>
                {
                    // UndefinedProcessId accepts whatever process is current and starts one if
                    // none exists. A newly created renderer always belongs to the connection it
                    // was created on.
                    AssureProcess(UndefinedProcessId);
                    locProcessId = _connection.ProcessId;
                    WriteCommandId(ProxyCommandId.RendererCreate);
                    _connection.Writer.Write(fileName);
                    _connection.FlushWriter();
                    CheckResult();
                    // The handle is read only after a successful status. If CheckResult throws, no
                    // renderer instance is built.
                    locRenderer = _connection.Reader.ReadUInt64();
                });
                renderer = new SVGProxyRendererInstance(locRenderer, locProcessId);
            }

            internal void RendererDispose(SVGProxyRendererInstance renderer)
            {
                Debug.Assert(renderer != null, "renderer != null");
                ProcCall(() =>
                {
                    try
                    {
                        // AssureProcess is not called here, so disposing a renderer never starts a
                        // new process just to release a handle.
                        if (_connection != null) // else exited already
                        {
                            WriteCommandId(ProxyCommandId.RendererDispose);
                            _connection.Writer.Write(renderer.Handle);
                            _connection.FlushWriter();
                            // If process has crashed in old connection,
                            // we may get an exception here and should ignore it.
                            IgnoreResult();
                        }
                    }
                    catch
                    {
                    }
                });
            }

            internal Size RendererGetIntrinsicSize(SVGProxyRendererInstance renderer)
            {
                Debug.Assert(renderer != null, "renderer != null");
                // The status is checked, so a failing renderer raises an error rather than
                // returning an empty size.
                return this.ProcCall(
                    () => GetSizeHelp(renderer, ProxyCommandId.RendererGetIntrinsicSize, checkResult: true));
            }

            internal void RendererPrepareIntrinsicSize(SVGProxyRendererInstance renderer)
            {
                Debug.Assert(renderer != null, "renderer != null");
                ProcCall(() =>
                {
                    // Throws if this renderer was created in a process that has since been
                    // replaced, because its handle is meaningless in the new one.
                    AssureProcess(renderer.ProcessId);
                    WriteCommandId(ProxyCommandId.RendererPrepareIntrinsicSize);
                    _connection.Writer.Write(renderer.Handle);
                    _connection.FlushWriter();
                    // The status of this command is read and discarded, so failures here are not
                    // reported.
                    IgnoreResult();
                });
            }

            internal void RendererPrepare(SVGProxyRendererInstance renderer, Size sz, bool isotropic)
            {
                Debug.Assert(renderer != null, "renderer != null");
                ProcCall(() =>
                {
                    AssureProcess(renderer.ProcessId);
                    WriteCommandId(ProxyCommandId.RendererPrepare);
                    _connection.Writer.Write(renderer.Handle);
                    WriteSize(sz);
                    _connection.Writer.Write(isotropic);
                    _connection.FlushWriter();
                    CheckResult();
                });
            }

            internal Size RendererGetPreparedSize(SVGProxyRendererInstance renderer)
            {
                Debug.Assert(renderer != null, "renderer != null");
                // Called with checkResult false, so a failing status yields Size.Empty instead of
                // an exception.
                return this.ProcCall(() => GetSizeHelp(renderer, ProxyCommandId.RendererGetPreparedSize, checkResult: false));
            }

            internal void RendererRenderToSharedImage(SVGProxyRendererInstance renderer)
            {
                Debug.Assert(renderer != null, "renderer != null");
                ProcCall(() =>
                {
                    AssureProcess(renderer.ProcessId);
                    WriteCommandId(ProxyCommandId.RendererRenderToSharedImage);
                    _connection.Writer.Write(renderer.Handle);
                    _connection.FlushWriter();
                    CheckResult();
                });
            }

            /// <summary>
            /// Each dimension grows independently. For example, a current size of 500×500 and a
            /// request for 800×300 become 800×500, and a new shared bitmap is created. A request
            /// within the current size does nothing.
            /// </summary>
            internal void AssureImageSize(Size sz, int processId)
            {
                if (sz.Width > _currentImageSize.Width || sz.Height > _currentImageSize.Height)
                {
                    _currentImageSize.Width = Math.Max(sz.Width, _currentImageSize.Width);
                    _currentImageSize.Height = Math.Max(sz.Height, _currentImageSize.Height);
                    SetSharedImage(_currentImageSize, processId);
                }
            }

            internal Bitmap CreateNativeBitmap()
            {
                Debug.Assert(_sharedBmp != null, "_sharedBmp != null");
                return _sharedBmp.CreateWrappingBitmap();
            }

            internal void ClearNativeBitmap()
            {
                Debug.Assert(_sharedBmp != null, "_sharedBmp != null");
                _sharedBmp.ClearBitmap();
            }

            /// <summary>
            /// Reply layout: a uint status, then, when it is read, a uint width and a uint height.
            /// When checkResult is false and the status is not Ok, the method returns Size.Empty
            /// without reading the two dimensions.
            /// </summary>
            private Size GetSizeHelp(SVGProxyRendererInstance renderer, ProxyCommandId commandId, bool checkResult)
            {
                Debug.Assert(renderer != null, "renderer != null");
                AssureProcess(renderer.ProcessId);
                WriteCommandId(commandId);
                _connection.Writer.Write(renderer.Handle);
                _connection.FlushWriter();
                SVGErrorCodes result = ReadResult();
                if (checkResult)
                    PInvokeSVGRenderer.CheckResult((int)result);
                else if (result != SVGErrorCodes.Ok)
                    return Size.Empty;
                uint width = _connection.Reader.ReadUInt32();
                uint height = _connection.Reader.ReadUInt32();
                return new Size((int)width, (int)height);
            }

            /// <summary>
            /// All process calls go through here under _lock. If a call throws and the process has
            /// exited, the connection is dropped so the next AssureProcess starts a fresh process.
            /// The exception is always rethrown.
            /// </summary>
            private T ProcCall<T>(Func<T> func)
            {
                Debug.Assert(func != null, "func != null");
                lock (_lock)
                {
                    try
                    {
                        return func();
                    }
                    catch
                    {
                        if (_connection != null && _connection.Exited)
                        {
                            _connection = null;
                        }
                        throw;
                    }
                }
            }

            private void ProcCall(Action action)
            {
                Debug.Assert(action != null, "action != null");
                // Adapts an Action to the generic overload by returning a dummy value.
                ProcCall(() => { action(); return 0; });
            }

            private SVGErrorCodes ReadResult()
            {
                return (SVGErrorCodes)_connection.Reader.ReadUInt32();
            }

            private void CheckResult()
            {
                PInvokeSVGRenderer.CheckResult((int)ReadResult());
            }

            private void IgnoreResult()
            {
                ReadResult();
            }

            private void WriteCommandId(ProxyCommandId commandId)
            {
                _connection.Writer.Write((uint)commandId);
            }

            /// <summary>
            /// A new process is immediately given a shared bitmap at the current size, so rendering
            /// can follow without any further setup. A specific processId that differs from the
            /// live connection's id throws.
            /// </summary>
            private void AssureProcess(int processId)
            {
                if (_connection == null)
                {
                    _connection = new SVGProxyConnection();
                    SetSharedImage(_currentImageSize, _connection.ProcessId);
                }
                else if (_connection.ProcessId != processId && processId != UndefinedProcessId)
                    throw new Exception("SVGProxy-Process instance not matching");
            }

            private void SetSharedImage(Size sz, int processId)
            {
                Debug.Assert(_connection != null, "_connection != null");
                // A fresh name each time, so a replacement mapping never collides with the one it
                // replaces.
                string shmName = "SharedBmp_" + Guid.NewGuid().ToString("N");
                // The old mapping is released before the new one is created. Any wrapping Bitmap
                // must already be gone by then.
                if (_sharedBmp != null)
                    _sharedBmp.Dispose();
                _sharedBmp = new SharedBitmap(sz, shmName);
                // Tells the process the name and size of the new mapping so it can open it and
                // render into it.
                SendSharedImageData(sz, shmName, processId);
            }

            private void SendSharedImageData(Size sz, string shm, int processId)
            {
                // The connection already exists when SetSharedImage is called, so this only checks
                // that the process ids match.
                AssureProcess(processId);
                ProcCall(() =>
                {
                    WriteCommandId(ProxyCommandId.SetSharedImage);
                    WriteSize(sz);
                    _connection.Writer.Write(shm);
                    _connection.FlushWriter();
                    CheckResult();
                });
            }

            private void WriteSize(Size sz)
            {
                _connection.Writer.Write((uint)sz.Width);
                _connection.Writer.Write((uint)sz.Height);
            }

            private void ShutdownConnection()
            {
                // Sends Shutdown without reading a reply, then drops the connection so later calls
                // would start a new process.
                ProcCall(() =>
                        {
                            WriteCommandId(ProxyCommandId.Shutdown);
                            _connection.FlushWriter();
                            _connection = null;
                        });
            }

            /// <summary>
            /// A pagefile-backed named file mapping of Width×Height×4 bytes, exposed as a 32-bit
            /// DIB section. Both this process and the helper process access the same pixel memory
            /// through it.
            /// </summary>
            private class SharedBitmap : IDisposable
            {
                private readonly string _shmName;
                private bool _disposed;
                private readonly IntPtr _hShm;
                private readonly IntPtr _hDibSection;
                private readonly IntPtr _hDC;
                private readonly IntPtr _pBits;
                private readonly Size _sz;
                private readonly uint _sectionSize;

                internal SharedBitmap(Size sz, string shmName)
                {
                    Debug.Assert(shmName != null, "shmName != null");
                    _shmName = shmName;
                    _sz = sz;
                    // 4 bytes per pixel. For example, a 500×500 bitmap needs 1,000,000 bytes.
                    _sectionSize = (uint)(sz.Width * sz.Height * 4);
                    _hShm = PInvokeCommon.CreateFileMapping(PInvokeCommon.INVALID_HANDLE_VALUE, IntPtr.Zero,
                                                        FileMapProtection.PageReadWrite,
                                                        0, _sectionSize, _shmName);
                    if (_hShm == IntPtr.Zero)
                        throw new Exception("Could not create file mapping for shared bitmap");
                    PinvokeBitmapHandling.BITMAPINFO bmpInfo = new PinvokeBitmapHandling.BITMAPINFO();
                    bmpInfo.bmiheader.biBitCount = 32;
                    bmpInfo.bmiheader.biClrImportant = 0;
                    bmpInfo.bmiheader.biClrUsed = 0;
                    bmpInfo.bmiheader.biCompression = 0;
                    bmpInfo.bmiheader.biHeight = sz.Height;
                    bmpInfo.bmiheader.biWidth = sz.Width;
                    bmpInfo.bmiheader.biXPelsPerMeter = 3780;
                    bmpInfo.bmiheader.biYPelsPerMeter = 3780;
                    bmpInfo.bmiheader.biSize = 40;
                    bmpInfo.bmiheader.biSizeImage = 0;
                    bmpInfo.bmiheader.biPlanes = 1;
                    _hDC = PInvokeCommon.GetDC(IntPtr.Zero);
                    // The DIB section is backed by the mapping, so _pBits points into memory the
                    // helper process also writes.
                    _hDibSection = PinvokeBitmapHandling.CreateDIBSection(_hDC, ref bmpInfo, 0, out _pBits, _hShm, 0);
                    if (_hDibSection == IntPtr.Zero)
                    {
                        // On failure the DC and the mapping are released before throwing, because
                        // a constructor that throws never runs Dispose.
                        PInvokeCommon.ReleaseDC(IntPtr.Zero, _hDC);
                        PInvokeCommon.CloseHandle(_hShm);
                        throw new Exception("Could not create DIBSection for shared bitmap");
                    }
                }

                internal Bitmap CreateWrappingBitmap()
                {
                    if (_disposed)
                        throw new ObjectDisposedException("SharedBitmap: " + _shmName);
                    // The stride is Width×4 to match the unpadded 32-bit rows, and the Bitmap uses
                    // the shared memory directly without copying it.
                    return new Bitmap(_sz.Width, _sz.Height, _sz.Width * 4, PixelFormat.Format32bppArgb, _pBits);
                }

                internal unsafe void ClearBitmap()
                {
                    if (_disposed)
                        throw new ObjectDisposedException("SharedBitmap: " + _shmName);
                    // Fills the memory eight bytes (two pixels) at a time, setting each pixel to
                    // 0x00FFFFFF. For a 3×1 bitmap, _sectionSize is 12, so one ulong covers pixels
                    // 0 and 1. The remaining 4 bytes trigger the branch below, which sets pixel
                    // index 12/4−1 = 2.
                    ulong* pNativBmp64 = (ulong*)_pBits.ToPointer();
                    for (int i = 0; i < _sectionSize / 8; ++i)
                        pNativBmp64[i] = 0x00FFFFFF00FFFFFF;
                    // Every pixel is 4 bytes, so the remainder is either 0 or 4. A remainder of 4
                    // means one pixel is left for the 32-bit write.
                    if ((_sectionSize % 8) == 4)
                    {
                        uint* pNativBmp32 = (uint*)_pBits.ToPointer();
                        pNativBmp32[(_sectionSize / 4) - 1] = 0x00FFFFFF;
                    }
                }

                ~SharedBitmap()
                {
                    Dispose(false);
                }

                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }

                protected virtual void Dispose(bool disposing)
                {
                    if (!_disposed)
                    {
                        // Releases the DIB section first, then the mapping it uses, then the
                        // screen DC.
                        if (_hDibSection != IntPtr.Zero)
                            Gdi32.DeleteObject(_hDibSection);
                        if (_hShm != IntPtr.Zero)
                            PInvokeCommon.CloseHandle(_hShm);
                        if (_hDC != IntPtr.Zero)
                            PInvokeCommon.ReleaseDC(IntPtr.Zero, _hDC);
                        _disposed = true;
                    }
                }
            }

            /// <summary>
            /// Starts the helper executable as a child process and exposes the binary reader and
            /// writer over anonymous pipes to it.
            /// </summary>
            private class SVGProxyConnection
            {
                private readonly SimpleAnonPipeIPCClient _client;

                internal SVGProxyConnection()
                {
                    string svgproxyExe;
                    // An OEM customisation can override the executable path. Otherwise
                    // SVGProxy.exe in the common 32-bit folder is used.
                    if (APEnvironment.Engine.OEMCustomization.HasValue("ImagePool", "SVGProxyFilePath"))
                        svgproxyExe = APEnvironment.Engine.OEMCustomization.GetStringValue("ImagePool", "SVGProxyFilePath");
                    else
                        svgproxyExe = Path.Combine(ComponentManager.Singleton.Common32Folder, "SVGProxy.exe");
                    // Tracing is enabled simply by the variable being set, whatever its value.
                    bool traceErrors = Environment.GetEnvironmentVariable("ELREVIA_SVGPROXY_TRACEERRORS") != null;
                    bool traceComm = Environment.GetEnvironmentVariable("ELREVIA_SVGPROXY_TRACE") != null;
                    _client = new SimpleAnonPipeIPCClient(svgproxyExe, traceErrors, traceComm);
                }

                internal int ProcessId
                {
                    get { return _client.Process.Id; }
                }

                internal BinaryReader Reader
                {
                    get { return _client.Reader; }
                }

                internal BinaryWriter Writer
                {
                    get { return _client.Writer; }
                }

                internal void FlushWriter()
                {
                    Writer.Flush();
                }

                internal bool Exited
                {
                    // ProcCall checks this after a failure to decide whether the connection must
                    // be recreated.
                    get { return _client.Process.HasExited; }
                }
            }
        }
    }
}

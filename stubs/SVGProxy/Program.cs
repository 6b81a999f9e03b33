// Stand-in of the SVG helper process. It reads commands from stdin and answers on stdout, both
// with BinaryReader/BinaryWriter encoding (SVGProtocol.cs); every answer starts with a uint
// SVGErrorCodes. Nothing but protocol bytes is written to stdout; traces go to stderr.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using PELTELOR.ElreVia.SVGRendererCommon;

namespace PELTELOR.ElreVia.SVGProxy
{
    internal static class Program
    {
        private static readonly Dictionary<ulong, SvgRenderer> s_renderers = new Dictionary<ulong, SvgRenderer>();
        private static ulong s_lastHandle;
        private static MemoryMappedFile s_shm;
        private static MemoryMappedViewAccessor s_shmView;
        private static Size s_shmSize;
        private static bool s_traceErrors, s_traceComm;

        private static int Main(string[] args)
        {
            s_traceErrors = args.Contains("--trace-errors");
            s_traceComm = args.Contains("--trace-comm");
            BinaryWriter writer = new BinaryWriter(new BufferedStream(Console.OpenStandardOutput()));
            Console.SetOut(Console.Error);
            BinaryReader reader = new BinaryReader(Console.OpenStandardInput());
            try
            {
                bool more = true;
                while (more)
                {
                    more = Serve(reader, writer);
                    writer.Flush();
                }
            }
            catch (IOException)
            {
                // The host has closed a pipe (end of stream included): it is gone.
            }
            SetSharedImage(Size.Empty, null);
            return 0;
        }

        /// <summary>Reads one command and its arguments, answers it; false after Shutdown.</summary>
        private static bool Serve(BinaryReader r, BinaryWriter w)
        {
            ProxyCommandId cmd = (ProxyCommandId)r.ReadUInt32();
            SvgRenderer svg = null;
            Size sz = Size.Empty;
            SVGErrorCodes rc = SVGErrorCodes.Ok;
            try
            {
                switch (cmd)
                {
                    case ProxyCommandId.Shutdown:
                        break;
                    case ProxyCommandId.SetSharedImage:
                        sz = ReadSize(r);
                        SetSharedImage(sz, r.ReadString());
                        break;
                    case ProxyCommandId.RendererCreate:
                        svg = new SvgRenderer(r.ReadString());
                        s_renderers.Add(++s_lastHandle, svg);
                        break;
                    case ProxyCommandId.RendererDispose:
                        if (!s_renderers.Remove(r.ReadUInt64()))
                            throw new SvgRenderException(SVGErrorCodes.InvalidParameter, "unknown renderer");
                        break;
                    case ProxyCommandId.RendererGetIntrinsicSize:
                        sz = Find(r).IntrinsicSize();
                        break;
                    case ProxyCommandId.RendererPrepareIntrinsicSize:
                        svg = Find(r);
                        svg.Prepare(svg.IntrinsicSize(), false);
                        break;
                    case ProxyCommandId.RendererPrepare:
                        svg = Find(r);
                        sz = ReadSize(r);
                        svg.Prepare(sz, r.ReadBoolean());
                        break;
                    case ProxyCommandId.RendererGetPreparedSize:
                        sz = Find(r).PreparedSize();
                        break;
                    case ProxyCommandId.RendererRenderToSharedImage:
                        svg = Find(r);
                        if (s_shmView == null)
                            throw new SvgRenderException(SVGErrorCodes.NotInitialized, "no shared image");
                        svg.Render(s_shmView, s_shmSize);
                        break;
                    default:
                        // The arguments' length is unknown, so the stream cannot be followed further.
                        rc = SVGErrorCodes.InvalidParameter;
                        Trace(cmd, rc, "unknown command");
                        w.Write((uint)rc);
                        return false;
                }
            }
            catch (SvgRenderException e)
            {
                rc = e.Code;
                Trace(cmd, rc, e.Message);
            }
            catch (Exception e) when (!(e is IOException))
            {
                rc = SVGErrorCodes.Unknown;
                Trace(cmd, rc, e.ToString());
            }
            w.Write((uint)rc);
            if (rc == SVGErrorCodes.Ok && cmd == ProxyCommandId.RendererCreate)
                w.Write(s_lastHandle);
            if (rc == SVGErrorCodes.Ok && (cmd == ProxyCommandId.RendererGetIntrinsicSize || cmd == ProxyCommandId.RendererGetPreparedSize))
            {
                w.Write((uint)sz.Width);
                w.Write((uint)sz.Height);
            }
            if (rc == SVGErrorCodes.Ok)
                Trace(cmd, rc, null);
            return cmd != ProxyCommandId.Shutdown;
        }

        private static SvgRenderer Find(BinaryReader r)
        {
            SvgRenderer svg;
            if (!s_renderers.TryGetValue(r.ReadUInt64(), out svg))
                throw new SvgRenderException(SVGErrorCodes.InvalidParameter, "unknown renderer");
            return svg;
        }

        private static Size ReadSize(BinaryReader r)
        {
            uint width = r.ReadUInt32();
            uint height = r.ReadUInt32();
            return new Size((int)Math.Min(width, int.MaxValue), (int)Math.Min(height, int.MaxValue));
        }

        /// <summary>Maps the host's shared bitmap (32bpp, rows of width*4 bytes); an empty size unmaps.</summary>
        private static void SetSharedImage(Size sz, string name)
        {
            if (s_shmView != null)
                s_shmView.Dispose();
            if (s_shm != null)
                s_shm.Dispose();
            s_shmView = null;
            s_shm = null;
            if (name == null)
                return;
            if (sz.Width <= 0 || sz.Height <= 0 || (long)sz.Width * sz.Height > int.MaxValue / 4)
                throw new SvgRenderException(SVGErrorCodes.InvalidParameter, "bad shared image size " + sz);
            try
            {
                s_shm = MemoryMappedFile.CreateFromFile(SharedMemoryFile.PathOf(name), FileMode.Open, null, 0, MemoryMappedFileAccess.ReadWrite);
                s_shmView = s_shm.CreateViewAccessor(0, (long)sz.Width * sz.Height * 4, MemoryMappedFileAccess.ReadWrite);
                s_shmSize = sz;
            }
            catch (Exception e)
            {
                SetSharedImage(Size.Empty, null);
                throw new SvgRenderException(SVGErrorCodes.FileAccessFailed, e.Message);
            }
        }

        private static void Trace(ProxyCommandId cmd, SVGErrorCodes rc, string error)
        {
            if (s_traceComm || (s_traceErrors && error != null))
                Console.Error.WriteLine("SVGProxy: {0} -> {1}{2}", cmd, rc, error == null ? "" : ": " + error);
        }
    }
}

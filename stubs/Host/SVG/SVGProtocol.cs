// Wire protocol between the plug-in's SVGRendererByProxyWrapper and the SVG helper process
// (stubs/SVGProxy). This one file is compiled into both Host.exe and SVGProxy.exe.
using System.IO;

namespace PELTELOR.ElreVia.SVGRendererCommon
{
    /// <summary>Command ids, sent as a uint at the start of each request.</summary>
    public enum ProxyCommandId : uint
    {
        Shutdown = 1,
        SetSharedImage = 2,
        RendererCreate = 3,
        RendererDispose = 4,
        RendererGetIntrinsicSize = 5,
        RendererPrepareIntrinsicSize = 6,
        RendererPrepare = 7,
        RendererGetPreparedSize = 8,
        RendererRenderToSharedImage = 9,
    }

    /// <summary>Result codes, sent as a uint first in each reply (the numbering the plug-in's CheckResult reads).</summary>
    public enum SVGErrorCodes : uint
    {
        Ok = 0,
        Unknown = 1,
        InvalidParameter = 2,
        InvalidPath = 3,
        FileAccessFailed = 4,
        ParsingError = 5,
        SvgError = 6,
        CouldNotDetermineDimensions = 7,
        NotPrepared = 8,
        SavingFailed = 9,
        NotInitialized = 10,
    }

    /// <summary>Where a named file mapping lives on disk; both processes open it by this path.</summary>
    internal static class SharedMemoryFile
    {
        internal static string PathOf(string mappingName)
        {
            string dir = Directory.Exists("/dev/shm") ? "/dev/shm" : Path.GetTempPath();
            return Path.Combine(dir, "ElreVia_" + mappingName);
        }
    }
}

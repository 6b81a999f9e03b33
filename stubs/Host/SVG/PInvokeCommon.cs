// Managed stand-ins of the Win32 calls that share the SVG helper's bitmap: a file mapping is a
// file under /dev/shm (or the temp folder) named after the mapping, mapped into memory, so the
// SVG helper process opens the same memory by the same name. Handles are keys of a small table.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using PELTELOR.ElreVia.SVGRendererCommon;

namespace PELTELOR.ElreVia.Utilities
{
    [Flags]
    public enum FileMapProtection : uint
    {
        PageReadWrite = 0x04,
    }

    public static class PInvokeCommon
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        private static readonly Dictionary<IntPtr, IDisposable> s_handles = new Dictionary<IntPtr, IDisposable>();
        private static long s_nextHandle = 0x1000;

        static PInvokeCommon()
        {
            // Windows drops a process's mappings when it ends; here their files are removed.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                lock (s_handles)
                    foreach (IDisposable obj in s_handles.Values)
                        if (obj is FileMapping)
                            obj.Dispose();
            };
        }

        /// <summary>Only page-file backed mappings (hFile = INVALID_HANDLE_VALUE). Returns IntPtr.Zero on failure.</summary>
        public static IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, FileMapProtection flProtect,
                                               uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName)
        {
            long size = ((long)dwMaximumSizeHigh << 32) | dwMaximumSizeLow;
            if (hFile != INVALID_HANDLE_VALUE || size <= 0)
                return IntPtr.Zero;
            try
            {
                return AddHandle(new FileMapping(lpName ?? Guid.NewGuid().ToString("N"), size));
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        public static bool CloseHandle(IntPtr hObject)
        {
            return ReleaseHandle(hObject);
        }

        /// <summary>There are no device contexts here: a fixed non-null handle.</summary>
        public static IntPtr GetDC(IntPtr hWnd)
        {
            return new IntPtr(1);
        }

        public static int ReleaseDC(IntPtr hWnd, IntPtr hDC)
        {
            return 1;
        }

        internal static IntPtr AddHandle(IDisposable obj)
        {
            lock (s_handles)
            {
                IntPtr h = new IntPtr(++s_nextHandle);
                s_handles.Add(h, obj);
                return h;
            }
        }

        internal static IDisposable GetHandle(IntPtr h)
        {
            lock (s_handles)
            {
                IDisposable obj;
                return s_handles.TryGetValue(h, out obj) ? obj : null;
            }
        }

        internal static bool ReleaseHandle(IntPtr h)
        {
            IDisposable obj;
            lock (s_handles)
            {
                if (!s_handles.TryGetValue(h, out obj))
                    return false;
                s_handles.Remove(h);
            }
            obj.Dispose();
            return true;
        }
    }

    /// <summary>A named mapping: the file is deleted when the handle is closed (open views stay valid).</summary>
    internal sealed class FileMapping : IDisposable
    {
        internal readonly string FilePath;
        internal readonly long Size;
        internal readonly MemoryMappedFile Map;

        internal FileMapping(string name, long size)
        {
            FilePath = SharedMemoryFile.PathOf(name);
            Size = size;
            Map = MemoryMappedFile.CreateFromFile(FilePath, FileMode.OpenOrCreate, null, size, MemoryMappedFileAccess.ReadWrite);
        }

        public void Dispose()
        {
            Map.Dispose();
            try { File.Delete(FilePath); } catch (IOException) { }
        }
    }

    /// <summary>A mapped view whose address stays fixed until it is disposed.</summary>
    internal sealed class MappedView : IDisposable
    {
        private readonly MemoryMappedViewAccessor _view;
        internal readonly IntPtr Pointer;

        internal MappedView(MemoryMappedFile map, long offset, long size)
        {
            _view = map.CreateViewAccessor(offset, size, MemoryMappedFileAccess.ReadWrite);
            bool added = false;
            _view.SafeMemoryMappedViewHandle.DangerousAddRef(ref added);
            Pointer = new IntPtr(_view.SafeMemoryMappedViewHandle.DangerousGetHandle().ToInt64() + _view.PointerOffset);
        }

        public void Dispose()
        {
            _view.SafeMemoryMappedViewHandle.DangerousRelease();
            _view.Dispose();
        }
    }
}

// Managed stand-ins of the Win32 DIB section calls: a DIB section is a view of a file mapping
// made by PInvokeCommon.CreateFileMapping, its bits shared with the SVG helper process.
using System;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.Utilities
{
    public static class PinvokeBitmapHandling
    {
        public struct BITMAPINFOHEADER
        {
            public uint biSize;
            public int biWidth;
            public int biHeight;
            public ushort biPlanes;
            public ushort biBitCount;
            public uint biCompression;
            public uint biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public uint biClrUsed;
            public uint biClrImportant;
        }

        public struct BITMAPINFO
        {
            public BITMAPINFOHEADER bmiheader;
        }

        /// <summary>
        /// Maps the bitmap's bytes (rows of width*bpp bits padded to 4 bytes) from hSection at
        /// dwOffset; ppvBits points at them. Returns IntPtr.Zero on failure.
        /// </summary>
        public static IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO pbmi, uint iUsage, out IntPtr ppvBits,
                                              IntPtr hSection, uint dwOffset)
        {
            ppvBits = IntPtr.Zero;
            BITMAPINFOHEADER h = pbmi.bmiheader;
            long size = (((long)h.biWidth * h.biBitCount + 31) / 32) * 4 * Math.Abs((long)h.biHeight);
            FileMapping map = PInvokeCommon.GetHandle(hSection) as FileMapping;
            if (map == null || h.biWidth <= 0 || size <= 0 || dwOffset + size > map.Size)
                return IntPtr.Zero;
            try
            {
                MappedView view = new MappedView(map.Map, dwOffset, size);
                ppvBits = view.Pointer;
                return PInvokeCommon.AddHandle(view);
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }
    }
}

namespace PELTELOR.ElreVia.PInvoke
{
    public static class Gdi32
    {
        /// <summary>Unmaps a DIB section made by CreateDIBSection.</summary>
        public static bool DeleteObject(IntPtr hObject)
        {
            return PInvokeCommon.ReleaseHandle(hObject);
        }
    }
}

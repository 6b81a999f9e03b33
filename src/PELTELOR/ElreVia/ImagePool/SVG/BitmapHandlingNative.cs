/*
 * Declares the GDI calls that read a bitmap handle's header into a BITMAP structure and free the
 * handle.
 */
using System;
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.ImagePool.SVG
{
	/// <summary>
	/// Wrapper for external bitmap handling functions
	/// </summary>
	internal static class BitmapHandlingNative
	{
		/* see http://en.csharp-online.net/GDI%2B_Page_Program_Using */
		[DllImport("gdi32", EntryPoint = "GetObject", CharSet=CharSet.Auto)] 
		public static extern int GetObjectBitmap(IntPtr hObject, int nCount, 
													ref BITMAP lpObject); 
		[DllImport("gdi32.dll")] 
		internal static extern bool DeleteObject(IntPtr hObject); 
		/// <summary>
		/// Without a layout attribute this struct is marshalled sequentially, so its fields must
		/// keep GetObject's order; bmBits is pointer-sized, so Marshal.SizeOf differs between 32-
		/// and 64-bit processes.
		/// </summary>
		public struct BITMAP  
		{ 
			public int bmType ; 
			public int bmWidth ; 
			public int bmHeight ; 
			public int bmWidthBytes ; 
			public ushort bmPlanes ; 
			public ushort bmBitsPixel ; 
			public IntPtr bmBits ; 
		} 
	}
}

/*
 * Wraps the native SVG renderer library's C entry points and turns nonzero status codes into
 * exceptions. The flow is: initialise the library, create a renderer handle from a file path, and
 * prepare it at its intrinsic size or at a requested size with a scaling mode. Then read the
 * prepared size, render into a GDI bitmap handle and destroy the handle. PInvokeSVGStatistics
 * reads four library counters when it is constructed.
 */
using System;
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.ImagePool.SVG
{
	/// <summary>
	/// Holds a one-time snapshot taken in the constructor; the values never refresh, so create a
	/// new instance to see current counters.
	/// </summary>
	internal class PInvokeSVGStatistics
	{
		// total
		private int	_activeObjectCount		= 0;
		private int	_totallyCreatedRenderers = 0;
		private int	_totalRenderCalls 		= 0;
		private int	_totalPrepareCalls 		= 0;

		
		// interface
		internal int ActiveObjectCount { get { return _activeObjectCount;} }
		internal int TotallyCreatedRenderers { get { return _totallyCreatedRenderers;} }
		internal int TotalRenderCalls { get { return _totalRenderCalls;} }
		internal int TotalPrepareCalls { get { return _totalPrepareCalls;} }
		
		internal PInvokeSVGStatistics()
		{
			// Each read goes through the checked wrapper, so a nonzero status from any of the four
			// calls makes the constructor throw and no instance is produced.
			PInvokeSVGRenderer.SVGCheckedRendererGetStatisticsValue(PInvokeSVGRenderer.STAT_ACTIVE_OBJECTS, out _activeObjectCount);
			PInvokeSVGRenderer.SVGCheckedRendererGetStatisticsValue(PInvokeSVGRenderer.STAT_TOTALLY_CREATED_OBJECTS, out _totallyCreatedRenderers);
			PInvokeSVGRenderer.SVGCheckedRendererGetStatisticsValue(PInvokeSVGRenderer.STAT_TOTAL_RENDERCALLS, out _totalRenderCalls);
			PInvokeSVGRenderer.SVGCheckedRendererGetStatisticsValue(PInvokeSVGRenderer.STAT_TOTAL_PREPARECALLS, out _totalPrepareCalls);
		}
	}

	internal static class PInvokeSVGRenderer
	{
		#region constants
		
		/// <summary>
		/// Passed unchanged as the scalingMode argument of SVGRendererPrepare.
		/// </summary>
		internal const uint SCALING_ANISOTROPIC = 0;
		internal const uint SCALING_ISOTROPIC	= 1;
		/// <summary>
		/// Indices accepted by SVGRendererGetStatisticsValue, one for each field of
		/// PInvokeSVGStatistics.
		/// </summary>
		internal const int STAT_ACTIVE_OBJECTS = 0;
		internal const int STAT_TOTALLY_CREATED_OBJECTS = 1;
		internal const int STAT_TOTAL_RENDERCALLS = 2;
		internal const int STAT_TOTAL_PREPARECALLS = 3;
		
		#endregion

		#region imports
		
		/// <summary>
		/// Every import uses Cdecl and returns a status code for CheckResult, except Create, which
		/// returns the handle and reports its status through the out parameter, and Destroy, which
		/// returns nothing.
		/// </summary>
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGInit();
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGShutdown();
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererGetStatisticsValue(int index, out int result);
		
		
		/// <summary>
		/// Binds to the wide-character export; CharSet.Unicode marshals the path as UTF-16.
		/// </summary>
		[DllImport("SVGRenderer.dll", EntryPoint = "SVGRendererCreateW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
		internal extern static IntPtr SVGRendererCreate(string svgPath, out int result);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static void SVGRendererDestroy(IntPtr handle);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererPrepareIntrinsicSize(IntPtr handle);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererPrepare(IntPtr handle, int width, int height, uint scalingMode);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererGetPreparedSize(IntPtr handle, out int width, out int height);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererGetIntrinsicSize(IntPtr handle, out int width, out int height);
		
		[DllImport("SVGRenderer.dll", CallingConvention = CallingConvention.Cdecl)]
		internal extern static int SVGRendererRenderToBitmap(IntPtr handle, IntPtr hbmp, int x, int y);
		#endregion
		
		/// <summary>
		/// The Checked wrappers below call the import and pass its status to CheckResult, so
		/// callers get exceptions instead of return codes.
		/// </summary>
		internal static void SVGCheckedInit() 
		{
			CheckResult(SVGInit());
		}
		
		internal static void SVGCheckedShutdown()
		{
			CheckResult(SVGShutdown());
		}
		
		internal static void SVGCheckedRendererGetStatisticsValue(int index, out int result)
		{
			CheckResult(SVGRendererGetStatisticsValue(index, out result));
		}
		
		
		/// <summary>
		/// CheckResult runs after the native call, so on failure the exception propagates and the
		/// caller never receives the returned handle.
		/// </summary>
		internal static IntPtr SVGCheckedRendererCreate(string svgPath)
		{
			int errCode;
			IntPtr svgHandle = SVGRendererCreate(svgPath, out errCode);
			CheckResult(errCode);
			return svgHandle;
		}
		
		/// <summary>
		/// Destroy reports no status, so this wrapper only forwards the call.
		/// </summary>
		internal static void SVGCheckedRendererDestroy(IntPtr handle)
		{
			SVGRendererDestroy(handle);
		}
		
		internal static void SVGCheckedRendererPrepareIntrinsicSize(IntPtr handle)
		{
			CheckResult(SVGRendererPrepareIntrinsicSize(handle));
		}
		
		internal static void SVGCheckedRendererPrepare(IntPtr handle, int width, int height, uint scalingMode)
		{
			CheckResult(SVGRendererPrepare(handle, width, height, scalingMode));
		}
		
		internal static void SVGCheckedRendererGetPreparedSize(IntPtr handle, out int width, out int height)
		{
			CheckResult(SVGRendererGetPreparedSize(handle, out width, out height));
		}
		
		internal static void SVGCheckedRendererGetIntrinsicSize(IntPtr handle, out int width, out int height)
		{
			CheckResult(SVGRendererGetIntrinsicSize(handle, out width, out height));
		}
			
		internal static void SVGCheckedRendererRenderToBitmap(IntPtr handle, IntPtr hbmp, int x, int y)
		{
			CheckResult(SVGRendererRenderToBitmap(handle, hbmp, x, y));
		}

		#region error handling
		/// <summary>
		/// Wertet den Rückgabewert aus und wirft bei einem Fehler eine Exception
		/// </summary>
		internal static void	CheckResult(int result) 
		{
			string exceptionMsg;
			// Only 0 returns; every other value throws. For example, 3 throws with the message
			// SVG_E_INVALID_PATH, while 1, negative values and anything above 10 fall through to
			// SVG_E_UNKNOWN.
			switch (result) {
				case 0:
					return;
					
				case 2:
					exceptionMsg = "SVG_E_INVALID_PARAMETER";
					break;
					
				case 3:
					exceptionMsg = "SVG_E_INVALID_PATH";
					break;
					
				case 4:
					exceptionMsg = "SVG_E_FILE_ACCESS_FAILED";
					break;
				
				case 5:
					exceptionMsg = "SVG_E_PARSING_ERROR";
					break;
					
				case 6:
					exceptionMsg = "SVG_E_SVG_ERROR";
					break;
					
				case 7:
					exceptionMsg = "SVG_E_SVG_COULD_NOT_DETERMINE_DIMENSIONS";
					break;
					
				case 8:
					exceptionMsg = "SVG_E_SVG_NOT_PREPARED";
					break;
					
				case 9:
					exceptionMsg = "SVG_E_SAVING_FAILED";
					break;
					
				case 10:
					exceptionMsg = "SVG_E_NOT_INITIALIZED";
					break;

				default:
					exceptionMsg = "SVG_E_UNKNOWN";
					break;
			}
			
			// A plain Exception carries only the symbolic name, so callers can tell error codes
			// apart only by the message text.
			throw new Exception(exceptionMsg);
		}
		
		#endregion
	}
}

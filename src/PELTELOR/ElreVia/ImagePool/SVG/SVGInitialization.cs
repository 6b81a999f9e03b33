/*
 * Loads the native SVG renderer from the common component folder, initialises it as a single
 * system instance, and shuts it down when the engine exits. Load or init failures are stored
 * instead of thrown, so other code checks StartupProblemIf and SVGRendererIsShutdown before using
 * the renderer.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;




namespace PELTELOR.ElreVia.ImagePool.SVG
{
	[TypeGuid("{04E25B46-80FE-4B71-A03F-26CFA519B033}")]
	[SystemInterface("PELTELOR.ElreVia.ImagePool.SVG.SVGInitialization")]
	public class SVGInitialization : ISystemInstanceRequiresInitialization
	{
		static SVGInitialization	s_singleton;
		Exception		    		_startupException;
		bool            			_shutdown;


        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
        static extern IntPtr LoadLibraryEx(string fileName, IntPtr hFile, uint uiFlags);

        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 8;


		public SVGInitialization()
		{
			// s_singleton is assigned before the library is loaded, so it stays set even when
			// startup fails, and any second construction throws.
			if (s_singleton != null)
				throw new InvalidOperationException("There must be only one instance of SVGInitialization");
			
			s_singleton = this;

			try
			{
                // Loading by full path with LOAD_WITH_ALTERED_SEARCH_PATH lets the DLL's own
                // folder be searched for its dependencies.
                ExplicitlyLoadDll();
				PInvokeSVGRenderer.SVGCheckedInit();
			}
			catch (Exception ex)
			{
				_startupException = ex;
			}
		}
		
		
		public void OnAllSystemInstancesAvailable()
		{
            APEnvironment.Engine.Exiting += OnEngineExiting;
		}
		
		public static SVGInitialization Singleton
		{
			get { return s_singleton; }
		}
		
		public Exception StartupProblemIf
		{
			get { return _startupException; }
		}
		
		public bool SVGRendererIsShutdown { get {return _shutdown;} }


        private void ExplicitlyLoadDll()
        {
            string dllPath = Path.Combine(ComponentManager.Singleton.CommonFolder, "SVGRenderer.dll");
            if (IntPtr.Zero == LoadLibraryEx(dllPath, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH))
            {
                throw new DllNotFoundException(String.Format(Strings.SvgRendererDllNotAvailable, "SVGRenderer.dll"));
            }
        }
		
		/// <summary>
		/// The flag is set before the shutdown call so that destroy paths checking it stop calling
		/// into the library; the shutdown status itself is not checked.
		/// </summary>
		private void OnEngineExiting()
		{
			_shutdown = true;
			PInvokeSVGRenderer.SVGShutdown();
		}
	}
}

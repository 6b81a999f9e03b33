using System;
using System.Linq;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// The image pool editors that the plug-in's commands work on.
	/// </summary>
	internal static class ImagePoolCommandHelper
	{
		/// <summary>
		/// The image pool editor that has the focus in the frame, or null.
		/// </summary>
		internal static ImagePoolEditor CurrentActiveImagePoolEditor
		{
			get { return APEnvironment.Engine.Frame != null ? APEnvironment.Engine.Frame.ActiveView as ImagePoolEditor : null; }
		}

		/// <summary>
		/// The active image pool editor, else the first open one, or null.
		/// </summary>
		internal static ImagePoolEditor CurrentOpenImagePoolEditor
		{
			get
			{
				if (APEnvironment.Engine.Frame == null)
					return null;
				return CurrentActiveImagePoolEditor ?? APEnvironment.Engine.Frame.OpenViews.OfType<ImagePoolEditor>().FirstOrDefault();
			}
		}

		/// <summary>
		/// Commands of the visual editors show in the menus, and in a context menu only over an
		/// image pool editor.
		/// </summary>
		internal static bool IsVisualEditorCommandVisible(bool bContextMenu)
		{
			return !bContextMenu || CurrentActiveImagePoolEditor != null;
		}
	}

	/// <summary>
	/// The category of the image pool commands.
	/// </summary>
	internal static class ImagePoolCommandCategory
	{
		internal static readonly Guid Guid = new Guid("{4B7E2C91-0D5A-4F3B-8E61-A2C9D4E7F015}");
	}
}

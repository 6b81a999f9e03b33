/*
 * Asks the image pool editor that is currently open to create a file list, from the UI or from a
 * batch command. IsVisible, Enabled and ExecuteBatch all read
 * ImagePoolCommandHelper.CurrentOpenImagePoolEditor, so the command applies only while such an
 * editor exists. The name and description are looked up by key in the Strings resources.
 */
using System;
using System.Resources;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.OnlineHelp;

namespace PELTELOR.ElreVia.ImagePool
{
	[AssociatedOnlineHelpTopic("core.ImagePool.ImagePool.chm::/Create_Image_File_List.htm")]
	[TypeGuid("{B79BE4C5-02F5-428a-BD0A-CC17854EE0E0}")]
	public class ImagePoolCreateFileListCommand : IStandardCommand
	{
		/// <summary>
		/// Looks texts up by key at each access; ResourceManager.GetString returns null for a
		/// missing key.
		/// </summary>
		private ResourceManager _resourceMgr = new ResourceManager(typeof(Strings));

		public string[] CreateBatchArguments()
		{
			return new string[0];
		}

		public string ToolTipText
		{
			get { return this.Name; }
		}

		public bool IsVisible(bool bContextMenu)
		{
			// The bContextMenu flag is ignored, so visibility is the same in menus and context
			// menus.
			return ImagePoolCommandHelper.CurrentOpenImagePoolEditor != null;
		}

		public System.Drawing.Icon LargeIcon
		{
			get { return SmallIcon; }
		}

		public string Description
		{
			get
			{
				return _resourceMgr.GetString("CreateFileList_Description");
			}
		}

		public string Name
		{
			get
			{
				return _resourceMgr.GetString("CreateFileList_Name");
			}
		}

		public bool Enabled
		{
			get
			{
				return ImagePoolCommandHelper.CurrentOpenImagePoolEditor != null;
			}
		}

		public void ExecuteBatch(string[] arguments)
		{
			if (arguments == null)
				throw new ArgumentNullException("arguments");
			if (arguments.Length > 0)
				throw new BatchTooManyArgumentsException(BatchCommand, arguments.Length, 0);

			// The editor is read again here, so if it closed after Enabled was checked, the
			// command does nothing and reports no error.
			ImagePoolEditor editor = ImagePoolCommandHelper.CurrentOpenImagePoolEditor;
			if (editor != null)
				editor.CreateFileList();
		}

		public void AddedToUI()
		{
		}

		public System.Drawing.Icon SmallIcon
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetIcon(
					GetType(),
					"PELTELOR.ElreVia.ImagePool.Resources.ImagePoolSmall.ico");
			}
		}

		public void RemovedFromUI()
		{
		}

		public Guid Category
		{
			get { return ImagePoolCommandCategory.Guid; }
		}

		public string[] BatchCommand
		{
			get
			{
				return BATCH_COMMAND;
			}
		}

		public ImagePoolCreateFileListCommand()
		{
		}

		private static readonly string[] BATCH_COMMAND = new[]
		                                                 	{
		                                                 		"imagepool",
		                                                 		"createfilelist"
		                                                 	};
	}
}

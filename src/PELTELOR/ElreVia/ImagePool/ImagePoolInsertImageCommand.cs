/*
 * Adds a new image to the image pool open in the active editor, inserted at the currently selected
 * row. The command is enabled only when that editor exists, is writable, edits an
 * IImagePoolObject2 and has exactly one selected row. It is visible whenever an image pool editor
 * is active. Batch execution requires an interactive frame and hands the work to the editor's
 * InsertNewImage.
 */
using System;
using System.Drawing;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Commands;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.OnlineHelp;
using Forms = System.Windows.Forms;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
    #region Insert New Image

    /// <summary>
    /// Command for inserting a new image in the image pool list.
    /// </summary>
    [TypeGuid("{19A6B56E-424A-40BF-A954-0E3DA6AE917E}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_obj_image_pool.htm")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/insert_image.htm")]
    public class ImagePoolInsertImageCommand : IStandardCommand
    {
		#region ICommand
		public string[] CreateBatchArguments()
		{
			// The command takes no batch arguments, so an empty array is produced.
			return new string[0];
		}
		public void AddedToUI()
		{
		}
		public void RemovedFromUI()
		{
		}
		public Guid Category
		{
			get { return ImagePoolCommandCategory.Guid; }
		}
        public string Name
        {
            get { return Strings.InsertImageCommand_Name; }
        }

        public string Description
        {
            get { return Strings.InsertImageCommand_Description; }
        }
        public string ToolTipText
        {
            get { return Description; }
        }
        public Icon SmallIcon
        {
            // The icon is loaded as an embedded resource, looked up through this command's type.
            get { return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.AddImageSmall.ico"); }
        }
        public Icon LargeIcon
        {
            // There is no separate large icon, so the small one is returned for both sizes.
            get { return SmallIcon; }
        }
        public bool Enabled
        {
            // All four conditions must hold. The single-row check is what guarantees that
            // ExecuteBatch has exactly one insertion position to read.
            get { return (ImagePoolCommandHelper.CurrentActiveImagePoolEditor != null 
				&& !ImagePoolCommandHelper.CurrentActiveImagePoolEditor.ReadOnly 
				&& ImagePoolCommandHelper.CurrentActiveImagePoolEditor.GetObjectToRead().Object is IImagePoolObject2
                && ImagePoolCommandHelper.CurrentActiveImagePoolEditor.SelectedRowIndices.Length == 1); }
        }
		public bool IsVisible(bool bContextMenu)
		{
			// Visibility only needs an active image pool editor, so the command can show up greyed
			// out when Enabled is false.
			return (ImagePoolCommandHelper.CurrentActiveImagePoolEditor != null);
		}
		public string[] BatchCommand
		{
			get { return BATCH_COMMAND; }
		}
		public void ExecuteBatch(string[] arguments)
		{
			if(arguments == null)
			{
				throw new ArgumentNullException("arguments");
			}
			// A null frame means there is no UI. Inserting an image needs user interaction, so the
			// command refuses to run.
			if (APEnvironment.Engine.Frame == null) // not supported in batch mode.
			{
				throw new BatchInteractiveException(this.BatchCommand);
			}

			// The first selected row index is used without checking it again, so this relies on
			// the single-selection condition in Enabled.
			ImagePoolCommandHelper.CurrentActiveImagePoolEditor.InsertNewImage(ImagePoolCommandHelper.CurrentActiveImagePoolEditor.SelectedRowIndices[0]);
		}

		#endregion

		/// <summary>
		/// This is the command path used to call the command in batch mode.
		/// </summary>
		static readonly string[] BATCH_COMMAND = new string[]{"imagepool", "insertimage"};
	}
    #endregion
}

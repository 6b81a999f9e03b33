/*
 * Column editor that opens a modal RLE compression dialog for the cell's file reference instead of
 * an in-place control. BeginEdit preloads the dialog with the target image filter found once in
 * the constructor, any explicitly supported colours from a target constraint provider, and the
 * file currently referenced. It ends the cell edit before showing the dialog. On OK it writes the
 * file ID of the dialog's result file into the model node. It always returns null, so the view
 * never gets an editing control.
 */
using PELTELOR.ElreVia.Controls.Controls;
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using PELTELOR.ElreVia.ImagePool.RLE;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;


namespace PELTELOR.ElreVia.ImagePool
{
    public class RLECompressionTreeTableViewEditor : ITreeTableViewEditor2
    {
        private int _nOwningProjectHandle;
		private Guid _owningObjectGuid;
        private string _stImageFilter = String.Empty;

        public RLECompressionTreeTableViewEditor(int nOwningProjectHandle, Guid owningObjectGuid)
        {
            _nOwningProjectHandle = nOwningProjectHandle;
		    _owningObjectGuid = owningObjectGuid;
            _stImageFilter = ImagePoolUtilities.FindTargetImageFilter(nOwningProjectHandle, owningObjectGuid);
		}

        // try to query the constraint image color provider for a list of explictly supported colors
        private IEnumerable<uint> GetOptionalExplicitlySupportedColors()
        {
            // Only the first restriction set is used. A missing provider or an empty sequence
            // returns null, which leaves the dialog's colour list unset.
            var constraintImageRestrictionsProvider = APEnvironment.TryCreateTargetConstraintImageRestrictionsProvider();
            if (constraintImageRestrictionsProvider != null)
            {
                foreach (var colorRestrictions in constraintImageRestrictionsProvider.GetColorRestrictions(_nOwningProjectHandle, _owningObjectGuid))
                {
                    return colorRestrictions.SupportedColorValues;
                }
            }
            return null;
        }
            
		#region ITreeTableViewEditor2 Members
		public System.Windows.Forms.Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate, 
            ref bool bEditComplete)
		{
            if (node == null)
            {
				throw new ArgumentNullException("node");
			}

            TreeTableView view = node.View;
            if (view == null)
            {
                throw new ArgumentException("The node is not associated with a view.");
            }

            NodeIndexCellData nodeIndexCellData = new NodeIndexCellData(node, nColumnIndex);
            bool bRightAligned = (view.Columns[nColumnIndex].TextAlign == HorizontalAlignment.Right);
            Rectangle editableArea = node.GetBounds(nColumnIndex, CellBoundsPortion.Editable);

			RLECompressionDialog rleCompressionDialog = new RLECompressionDialog();
            if (!String.IsNullOrEmpty(_stImageFilter))
            {
                rleCompressionDialog.ImageFilter = _stImageFilter;
            }

            // try to provide the constraint image color provider's value if present
            IEnumerable<uint> constrainedColors = GetOptionalExplicitlySupportedColors();
            if (constrainedColors != null)
            {
                rleCompressionDialog.OptionalExplicitlySupportedColors = constrainedColors;
            }

            if (view == null)
            {
                throw new ArgumentException("The node is not associated with a view.");
            }

            ITreeTableNode modelNode = view.GetModelNode(nodeIndexCellData.Node);

            if (modelNode == null)
            {
                throw new ArgumentException("The node is not associated to a model node.");
            }

            // The cell value must be non-null here. An empty ID opens the dialog with no file
            // preloaded.
            String fileID = nodeIndexCellData.Node.CellValues[nodeIndexCellData.ColumnIndex].ToString();
			if (fileID.Length > 0)
			{	
				IFileReference fileRef = ImagePoolUtilities.GetFileReferenceById(fileID, _nOwningProjectHandle, _owningObjectGuid);
				if(fileRef != null)
				{
					rleCompressionDialog.FilePath = fileRef.RelativePath;  
					// Runs only when the ID resolves, after FilePath has been set from the
					// reference.
					rleCompressionDialog.CreateAndLoadImagesMemory();
				}
			}
            // i.e. exit the editor
            nodeIndexCellData.Node.EndEdit(nodeIndexCellData.ColumnIndex, true);

			// The cell editor is already closed, so the dialog runs modally over the main frame
			// form and the result goes through the model node.
			if (rleCompressionDialog.ShowDialog(APEnvironment.FrameForm) == DialogResult.OK)
			{
				IFileReference fileReference = ImagePoolUtilities.GetFileReferenceByPath(rleCompressionDialog.RLEFilePath, _nOwningProjectHandle, _owningObjectGuid);
				if(fileReference != null) 
				{
                    // The result file is referenced as a link that is never auto-updated. If its
                    // path does not resolve, the cell keeps its old value.
                    fileReference.Embedded = false;
					fileReference.AutoUpdateMode = AutoUpdateMode.Never;

					modelNode.SetValue(nodeIndexCellData.ColumnIndex, fileReference.FileId);
				}
			}
			rleCompressionDialog.Dispose();

			// Null gives the view no control, since the edit finished above.
			return null;
		}

		public object AcceptEdit(TreeTableViewNode node, System.Windows.Forms.Control control)
		{
			return null;
		}

		/// <summary>
		/// Returning true lets a single click start the edit.
		/// </summary>
		public bool OneClickEdit(TreeTableViewNode node, int nColumnIndex)
		{
			return true;
		}

		public void SetPositionOffset(long lPositionOffset, System.Windows.Forms.Control control)
		{
		}

		/// <summary>
		/// No control is ever created, so there is no offset to report.
		/// </summary>
		public long GetPositionOffset(System.Windows.Forms.Control control)
		{
			return 0;
		}
	#endregion
    }
}

/*
 * Edits the file cell of an image pool row in a tree table view, either as a text box with a "..."
 * button or, in link-type mode, by opening the file dialog at once. Both paths lead to
 * OpenExternalFileDialog, which fills the dialog from the cell's current file reference or from
 * remembered options. On OK it records the chosen files through undoable actions on the owning
 * ImagePoolEditor. Cell values are strings of the form "id|path": BeginEdit shows the path part
 * and AcceptEdit rebuilds the pair. The project handle, object guid and image filter are fixed at
 * construction.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core;

namespace PELTELOR.ElreVia.ImagePool
{
	public class ExternalFileTreeTableViewEditor : ITreeTableViewEditor2
	{
		#region Member functions
		/// <summary>
		/// The image filter is looked up once here from the project and object, so each editor
		/// instance keeps the filter it was built with.
		/// </summary>
		public ExternalFileTreeTableViewEditor(ImagePoolEditor editor, int nOwningProjectHandle, Guid owningObjectGuid, bool bShowOnlyLinkType)
		{
			_nOwningProjectHandle = nOwningProjectHandle;
			_owningObjectGuid = owningObjectGuid;
            _stImageFilter = ImagePoolUtilities.FindTargetImageFilter(nOwningProjectHandle, owningObjectGuid);
			_bShowOnlyLinkType = bShowOnlyLinkType;
			_editor = editor;
		}

		#endregion

		#region ITreeTableViewEditor2 interface members
		public Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate, ref bool bEditComplete)
		{
			if (node == null)
				throw (new ArgumentNullException ("node"));
			TreeTableView view = node.View;
			if (view == null)
				throw (new ArgumentException ("The node is not associated with a view."));
			NodeIndexCellData data = new NodeIndexCellData (node, nColumnIndex);

			HorizontalAlignment alignment = view.Columns[nColumnIndex].TextAlign;
			Rectangle bounds = node.GetBounds (nColumnIndex, CellBoundsPortion.CellText);
            
			// In link-type mode no inline control is shown. A non-empty cell opens the dialog
			// right away and the edit is reported complete. A zero-size label carries the cell
			// data in its Tag so that AcceptEdit can read the cell back.
			if (_bShowOnlyLinkType)
			{
				if (data.Node.CellValues[data.ColumnIndex].ToString().Length > 0)
				{
					OpenExternalFileDialog(data);
				}
				bEditComplete = true;
				return new Label() {Size = new Size(0,0), Tag = data };
			}

			var panel = new Panel();
			
			panel.Bounds = bounds;
			
			Button btn = new Button();
			
			// The button is three times the font size in points wide, for example 27 pixels for a
			// 9 point font, and sits at the right edge of the cell; the text box fills the rest.
			int w = (int)(view.Font.SizeInPoints * 3);
			btn.FlatStyle = FlatStyle.Standard;
			btn.Text = "...";
			btn.Size = new Size(w, bounds.Height);
			btn.Location = new Point(bounds.Width - w, 0);
			btn.Font = view.Font;
			btn.Tag = data;
			btn.Click += new EventHandler(OnFileButtonClick);

			string stFileName = node.CellValues[nColumnIndex].ToString();
			
			TextBox tb = new TextBox();
			tb.BackColor = view.BackColor;
			tb.BorderStyle = BorderStyle.FixedSingle;
			tb.Size = new Size(bounds.Width - w, 5);
			tb.Location = new Point(0, 0);
			tb.Font = view.Font;
			tb.ForeColor = view.ForeColor;
			tb.Text = stFileName;
            tb.TextAlign = alignment;
			tb.SelectAll();
	
			// The cell holds a file id, so the box shows the file's relative path; when no
			// reference is found, a value such as "id|img/a.png" falls back to the part after the
			// bar.
			if (stFileName.Length > 0)
			{
				IFileReference file = ImagePoolUtilities.GetFileReferenceById (stFileName, 
					_nOwningProjectHandle, _owningObjectGuid);

			if (file != null)
				tb.Text = file.RelativePath;
				else
				{
					//if te image is not embedded we still have to find the relative path from the filereference
					string[] arr = stFileName.Split('|');
					if (arr.Length == 2)
						tb.Text = arr[1];
				}
			}
			
			tb.Focus();

			tb.Tag = data;
			tb.SelectAll();

			// The text box is added first so that AcceptEdit and the position methods can find it
			// as Controls[0].
			panel.Controls.Add(tb);
			panel.Controls.Add(btn);
			panel.Focus();
						
			return(panel);
		}

        /// <summary>
        /// Fills the dialog from the cell's file reference when one exists, or else from the last
        /// used options; an empty cell in a library project defaults to embedding.
        /// </summary>
        private void OpenExternalFileDialog(NodeIndexCellData data)
		{
			ExternalFileDialog dlg = new ExternalFileDialog();
			// when the user has changed the final image application then the value of the 
			//_stImageFilter field wont be updated.
			if (!string.IsNullOrEmpty(_stImageFilter))
			{
				dlg.ImageFilter = _stImageFilter;
			}
			dlg.ShowOnlyLinkType = _bShowOnlyLinkType;
			TreeTableView view = data.Node.View;
			if (view == null)
				throw(new ArgumentException("The node is not associated with a view."));

			ITreeTableNode modelNode = view.GetModelNode(data.Node);
			if (modelNode == null)
				throw(new ArgumentException("The node is not associated to a model node."));

			string stFileName = data.Node.CellValues[data.ColumnIndex].ToString();
			if (stFileName.Length > 0)
			{
				IFileReference iFile = ImagePoolUtilities.GetFileReferenceById (stFileName, 
					_nOwningProjectHandle, _owningObjectGuid);

				if (iFile != null)
				{
					dlg.FilePath = iFile.RelativePath;
					dlg.Embedded = iFile.Embedded;
					dlg.Frozen = iFile.Frozen;
					dlg.AutoUpdateMode = iFile.AutoUpdateMode;
				}
				else
				{
					dlg.ReferenceMode = OptionHelper.LastReferenceMode;
					dlg.AutoUpdateMode = OptionHelper.LastAutoUpdateMode;
				}
			}
			else
			{
				if (ImagePoolUtilities.IsInLibrary(_nOwningProjectHandle))
					dlg.ReferenceMode = ReferenceMode.Embed;
				else
					dlg.ReferenceMode = OptionHelper.LastReferenceMode;

				dlg.AutoUpdateMode = OptionHelper.LastAutoUpdateMode;
			}

			data.Node.EndEdit(data.ColumnIndex,true);
			dlg.IsInLibrary = ImagePoolUtilities.IsInLibrary(_nOwningProjectHandle);

			if (dlg.ShowDialog(APEnvironment.FrameForm) == DialogResult.OK)
			{
				//remembering last special image tab settings
				OptionHelper.LastReferenceMode = dlg.ReferenceMode;
				OptionHelper.LastAutoUpdateMode = dlg.AutoUpdateMode;
				
				if (_editor == null || _editor.GetObjectToModify() == null)
					return;
				// The dialog may return several paths joined by '|'. Each one that has a file
				// reference is processed inside one compound action, so the whole choice undoes as
				// a single step.
				string[] arr = dlg.FilePath.Split('|');
				int i=0;
				_editor.BeginCompoundAction();
				foreach (string filepath in arr)
				{
					if (!string.IsNullOrEmpty(filepath))
					{
                        IFileReference file = ImagePoolUtilities.GetFileReferenceByPath(filepath, _nOwningProjectHandle,
							_owningObjectGuid);
						
						if (file != null)
						{
							// Link leaves the file linked, Link and embed embeds it, Embed embeds and freezes it.
							bool bFrozen = dlg.Frozen;
							bool bEmbedded = dlg.Embedded;
							// Create a new ChangeImagePoolItemLinkTypeAction ...
							IUndoableAction changeImageLinkTypeAction = new ChangeImagePoolItemLinkTypeAction(
								_editor, data.Node.Index, file, bFrozen, bEmbedded);
							// ... perform it with the help of the editor
							_editor.PerformUndoActions(new IUndoableAction[1]{changeImageLinkTypeAction}, true);
							
							//setting the autoupdatemode
							file.AutoUpdateMode = dlg.AutoUpdateMode;

							// Only the first found file is written into this row's cell. The
							// counter i counts found files, not split parts, so a leading path
							// without a reference does not take the first slot.
							if (i == 0)
							{
								modelNode.SetValue(data.ColumnIndex, file.FileId);
							}
							else
							{
								ImagePoolNode node = modelNode as ImagePoolNode;
								ImagePoolNode nodenew = new ImagePoolNode(node.Model, "", node.FileID, -1, null);
								if (nodenew != null)
									nodenew.SetValue(data.ColumnIndex, file.FileId);
							}
							i++;
						}
					}
				}
				_editor.EndCompoundAction();
			}	
			
		}

		private void OnFileButtonClick(object sender, System.EventArgs e)
		{
			NodeIndexCellData data = (sender as Button).Tag as NodeIndexCellData;
			if (data != null)
			{
				OpenExternalFileDialog(data);
			}
		}

		/// <summary>
		/// In link-type mode the cell value is returned unchanged. Otherwise the id part of the old
		/// value is kept and joined to the edited text, so "7|img/a.png" with the box set to
		/// "img/b.png" yields "7|img/b.png".
		/// </summary>
		public object AcceptEdit(TreeTableViewNode node, Control control)
		{
			if (_bShowOnlyLinkType)
			{
				NodeIndexCellData datalink = control.Tag as NodeIndexCellData;
					if (datalink != null)
						return (string)datalink.Node.CellValues[datalink.ColumnIndex];
				return null;
			}
			Control tb = control.Controls[0];
			NodeIndexCellData data = tb.Tag as NodeIndexCellData;
			if (data != null)
			{ 
				return data.Node.CellValues[data.ColumnIndex].ToString().Split('|')[0] + "|" + tb.Text;
			}
			return null;
		}

		/// <summary>
		/// Link-type cells start editing on a single click.
		/// </summary>
		public bool OneClickEdit(TreeTableViewNode node, int nColumnIndex)
		{
			if (_bShowOnlyLinkType)
				return true;
			return false;
		}

        /// <summary>
        /// Selection start and length travel packed in one long through ControlPositionHelper.
        /// Link-type mode has no text box, so nothing is restored here and GetPositionOffset
        /// reports 0.
        /// </summary>
        public void SetPositionOffset(long lPositionOffset, Control control)
		{
			if (_bShowOnlyLinkType)
				return;
			TextBox tb = (TextBox)control.Controls[0];
			int iSelectionStart;
			int iSelectionLength;
			ControlPositionHelper.SplitPosition(lPositionOffset, out 
				iSelectionStart, out iSelectionLength);
			tb.Focus();
			tb.Select(iSelectionStart, iSelectionLength);
		}

        public long GetPositionOffset(Control control)
		{
			if (_bShowOnlyLinkType)
				return 0;
			TextBox tb = (TextBox)control.Controls[0];
			int iSelectionStart = tb.SelectionStart;
			int iSelectionLength = tb.SelectionLength;
			return ControlPositionHelper.CombinePosition(iSelectionStart, iSelectionLength);
		}		
		#endregion

		#region Member variables
		int _nOwningProjectHandle = -1;
		Guid _owningObjectGuid;
        string _stImageFilter = string.Empty;
		bool _bShowOnlyLinkType;
		ImagePoolEditor _editor;
		#endregion
	}
}

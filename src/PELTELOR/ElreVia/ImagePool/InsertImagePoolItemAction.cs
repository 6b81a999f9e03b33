/*
 * Inserts an image pool item, built from an ID and file ID, at a given index in an undoable way.
 * Redo creates the item, inserts it into both the pool and the tree-table model, then selects and
 * focuses its row. Only the first Redo adopts the ItemId the pool generated and, if requested,
 * opens the row for editing. Later Redos force that same ItemId so that Undo can find the item
 * again. Undo looks the item up by ItemId, records its file's embedded/frozen flags and removes it
 * from pool and model. The next Redo reapplies those flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Commands;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Command to support undo/redo for InsertItem
	/// </summary>
	internal class InsertImagePoolItemAction : AbstractImagePoolAction
	{
		private int _insertionIndex;
		private string _id;
		private string _fileID;
		private int _iItemId;
		/// <summary>
		/// Filled only by Undo; null until the first Undo, so restoration is skipped before then.
		/// </summary>
		private bool? _bFrozen = null;
		private bool? _bEmbedded = null;
		/// <summary>
		/// True until the first Redo finishes; it decides whether the ItemId is taken from the pool
		/// or imposed on the new item.
		/// </summary>
		private bool _firstRedo = true;
		private bool _openEdit = true;

		internal InsertImagePoolItemAction(ImagePoolEditor editor, string id, string fileID, int iItemId, int index, bool openEdit) : base(editor)
		{
			Debug.Assert(id != null, "id != null");
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}

			Debug.Assert(fileID != null, "fileID != null");
			if (fileID == null)
			{
				throw new ArgumentNullException("fileID");
			}

			_id = id;
			_fileID = fileID;
			_iItemId = iItemId;

			_insertionIndex = index;
			_openEdit = openEdit;
		}

		public override string Description
		{
			get { return String.Empty; }
		}

		public override object Undo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool();

			Debug.Assert(imagePoolObject !=  null, "imagePoolObject != null");

			IImagePoolItem item = imagePoolObject.GetImagePoolItemFromItemId(_iItemId);
			IFileReference file = ImagePoolUtilities.GetFileReferenceByItem(item, Editor.ProjectHandle, Editor.ObjectGuid);
			if (file != null)
			{
				_bEmbedded = file.Embedded;
				_bFrozen = file.Frozen;
			}
			imagePoolObject.Remove(item);

			ImagePoolEditor editor = this.Editor;
			// The model row index is looked up by ItemId at the time of the call, not taken from
			// _insertionIndex.
			editor.Model.Remove(editor.Model.GetIndexOfItemId(_iItemId));

			return null;
		}

		public override object Redo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool();

			Debug.Assert(imagePoolObject != null, "imagePoolObject != null");

			IImagePoolItem2 item = imagePoolObject.CreateItem();
			item.ID = this._id;
			item.FileID = this._fileID;

			// Later runs set the stored id through the concrete ImagePoolItem type, so an item of
			// another implementation would make this cast throw.
			if (_firstRedo)
			{
				_iItemId = item.ItemId;
			}
			else
			{
				((ImagePoolItem)item).ItemId = _iItemId;
			}

			InsertItemToObjectWithConstantItemId(imagePoolObject, item, _insertionIndex);

			IImageInfo imageItem = ImagePoolUtilities.GetImageInfo(item, Editor.ProjectHandle, Editor.ObjectGuid);

			// The model row gets a null image when no image info is found for the item.
			this.Editor.Model.Insert(_insertionIndex, item.ID, item.FileID, item.ItemId, (imageItem != null)? imageItem.Image : null);

			ImagePoolEditor editor = this.Editor;

			editor.TreeTableView.DeselectAll();

			editor.TreeTableView.Nodes[_insertionIndex].Selected = true;

			editor.TreeTableView.Nodes[_insertionIndex].Focus(0);

			// The flag restore sits in the else branch, so a first Redo that opens editing never
			// restores flags; none have been captured at that point anyway.
			if (_firstRedo && _openEdit)
			{
				editor.TreeTableView.Nodes[_insertionIndex].BeginEdit(0);
			}
			else
			{
				if (_bFrozen.HasValue && _bEmbedded.HasValue)
				{
					IFileReference file = ImagePoolUtilities.GetFileReferenceByItem(item, Editor.ProjectHandle, Editor.ObjectGuid);
					if (file != null)
					{
						file.Embedded = _bEmbedded.Value;
						if (_bFrozen.Value == true)
						{
							file.Freeze();
						}
					}
				}
			}

			_firstRedo = false;

			return null;
		}
	}
}

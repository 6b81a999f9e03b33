/*
 * Replaces the image pool item at a fixed position with another, in an undoable way. Redo and Undo
 * are mirror images: each reads the item now at _iPos, records the embedded/frozen flags of its
 * file reference, and swaps in the other item. Each then rewrites the matching tree-table node's
 * ID, FileID, image and ItemId in place. It raises a value-changed event that pairs a snapshot of
 * the outgoing values with the updated node. The flags recorded in one direction are reapplied to
 * the file that the opposite direction brings back.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Commands;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Command to support undo/redo for ChangeItem
	/// </summary>
	class ChangeImagePoolItemAction : AbstractImagePoolAction
	{
		private IImagePoolItem _oldItem;
		private IImagePoolItem _newItem;
		private int _iPos;
		private int _iIndex;
		/// <summary>
		/// Flags of the old item's file, captured only by Redo before it removes that item; while
		/// still null, Undo skips restoring them.
		/// </summary>
		private bool? _bFrozenOld = null;
		private bool? _bEmbeddedOld = null;
		/// <summary>
		/// Flags of the new item's file, captured by Undo; Redo prefers these over the old-item
		/// flags.
		/// </summary>
		private bool? _bFrozenNew = null;
		private bool? _bEmbeddedNew = null;

		public ChangeImagePoolItemAction(ImagePoolEditor editor, IImagePoolItem oldItem, IImagePoolItem newItem, int iPos, int iIndex) : base(editor)
		{
			if (oldItem == null) 
			{
				throw new ArgumentNullException("oldItem");
			}

			if (newItem == null) 
			{
				throw new ArgumentNullException("newItem");
			}

			_oldItem = oldItem;
			_newItem = newItem;
			_iPos = iPos;
			_iIndex = iIndex;
		}

		public override object Undo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool();

			// After a Redo this slot holds the new item, which is what gets removed here.
			IImagePoolItem newItem = imagePoolObject[_iPos];

			IFileReference file = ImagePoolUtilities.GetFileReferenceByItem(newItem, Editor.ProjectHandle, Editor.ObjectGuid);
			if (file != null)
			{
				_bEmbeddedNew = file.Embedded;
				_bFrozenNew = file.Frozen;
			}

            imagePoolObject.Remove(newItem);
            InsertItemToObjectWithConstantItemId(imagePoolObject, _oldItem, _iPos);

			// The tree-table row still carries the new item's ItemId, so it is located by that id;
			// the cast throws if _newItem is not an IImagePoolItem2.
			_iIndex = this.Editor.Model.GetIndexOfItemId(((IImagePoolItem2)this._newItem).ItemId);
			ImagePoolNode item = (this.Editor.Model.Sentinel.GetChild(_iIndex)) as ImagePoolNode;

			IImageInfo imageInfo = ImagePoolUtilities.GetImageInfo(this._oldItem, Editor.ProjectHandle, Editor.ObjectGuid);

			// Store changed member information for TTVValueChanged
			ImagePoolNode oldItem = new ImagePoolNode(this.Editor.Model, this._newItem.ID, this._newItem.FileID, ((IImagePoolItem2)this._newItem).ItemId, imagePoolObject.GetImageFromID(this._newItem.ID));

			// The existing node is updated in place rather than replaced, so the row index stays
			// _iIndex.
			item.ID = this._oldItem.ID;

			item.FileID = this._oldItem.FileID;

			// Without image info the node keeps its previous image while ID and FileID already
			// point at the old item.
			if (imageInfo != null)
			{
				item.UpdateFromItem(this._oldItem, imageInfo.Image);
			}

			if (this._oldItem is IImagePoolItem2)
			{
				item.ItemId = (this._oldItem as IImagePoolItem2).ItemId;
			}

			this.Editor.Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(oldItem, _iIndex, item));

			// Embedded is always reapplied, but a false frozen flag leaves the file as it is;
			// nothing here unfreezes it.
			if (_bFrozenOld.HasValue && _bEmbeddedOld.HasValue)
			{
				file = ImagePoolUtilities.GetFileReferenceById(item.FileID, Editor.ProjectHandle, Editor.ObjectGuid);
				if (file != null)
				{
					file.Embedded = _bEmbeddedOld.Value;
					if (_bFrozenOld.Value == true)
					{
						file.Freeze();
					}
				}
			}
		
			return _oldItem;
		}

		public override object Redo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool();

			IImagePoolItem oldItem = imagePoolObject[_iPos];

			IFileReference file = ImagePoolUtilities.GetFileReferenceByItem(oldItem, Editor.ProjectHandle, Editor.ObjectGuid);
			if (file != null)
			{
				_bEmbeddedOld = file.Embedded;
				_bFrozenOld = file.Frozen;
			}

			imagePoolObject.Remove(oldItem);
			InsertItemToObjectWithConstantItemId(imagePoolObject, _newItem, _iPos);


			IImageInfo imageInfo = ImagePoolUtilities.GetImageInfo(this._newItem, Editor.ProjectHandle, Editor.ObjectGuid);

			// The row is found through the old item's ItemId, which the node still holds before
			// being overwritten below.
			_iIndex = this.Editor.Model.GetIndexOfItemId(((IImagePoolItem2)this._oldItem).ItemId);
			ImagePoolNode item = (this.Editor.Model.Sentinel.GetChild(_iIndex)) as ImagePoolNode;

			// Store changed member information for TTVValueChanged
			ImagePoolNode member = new ImagePoolNode(this.Editor.Model, this._oldItem.ID, this._oldItem.FileID, ((IImagePoolItem2)this._oldItem).ItemId, imagePoolObject.GetImageFromID(this._oldItem.ID));

			this.Editor.TreeTableView.SetEditPositionOffset(null, 0, 0, true);

			item.ID = this._newItem.ID;

			item.FileID = this._newItem.FileID;

			if (imageInfo != null)
			{
				item.UpdateFromItem(this._newItem, imageInfo.Image);
			}

			if (this._newItem is IImagePoolItem2)
			{
				item.ItemId = (this._newItem as IImagePoolItem2).ItemId;
			}

			this.Editor.Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(member, this._iIndex, item));

			file = ImagePoolUtilities.GetFileReferenceById(item.FileID, Editor.ProjectHandle, Editor.ObjectGuid);
			if (file != null)
			{

				// On the first Redo no Undo has captured new-item flags yet, so the old item's
				// just-recorded flags are copied onto the new item's file; e.g. an old file that
				// was embedded and frozen makes the new file embedded and frozen.
				if (_bFrozenNew.HasValue && _bEmbeddedNew.HasValue)
				{
					
					file.Embedded = _bEmbeddedNew.Value;
					if (_bFrozenNew.Value == true)
					{
						file.Freeze();
					}

				}
				else if (_bFrozenOld.HasValue && _bEmbeddedOld.HasValue)
				{
					file.Embedded = _bEmbeddedOld.Value;
					if (_bFrozenOld.Value == true)
					{
						file.Freeze();
					}
				}
			}
			
			return _newItem;
		}


		/// <summary>
		/// An empty description is returned for this action.
		/// </summary>
		public override string Description
		{
			get { return String.Empty; }
		}
	}
}

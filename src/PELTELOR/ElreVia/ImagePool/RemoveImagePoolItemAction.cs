/*
 * Removes an image pool item in an undoable way, keeping the removed item and its file's
 * embedded/frozen flags for restoring. Redo removes the item, found by ItemId, from both the pool
 * and the tree-table model. Undo reinserts the kept item at _iPos in the pool and at _iIndex in
 * the model, then reapplies the flags given to the constructor.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Controls;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Commands;

namespace PELTELOR.ElreVia.ImagePool 
{
	/// <summary>
	/// Command to support undo/redo for RemoveItem
	/// </summary>
	internal class RemoveImagePoolItemAction : AbstractImagePoolAction 
	{
		private IImagePoolItem2 _item;
		private int _iItemId;
		private int _iPos;
		private int _iIndex;
		private bool _bFrozen;
		private bool _bEmbedded;

		public RemoveImagePoolItemAction(ImagePoolEditor editor, IImagePoolItem2 item, int iItemId, int iPos, int iIndex, bool bFrozen, bool bEmbedded) : base(editor)
		{
			if (item == null)
			{
				// With no item passed, the item currently at iPos is kept; the as-cast leaves
				// _item null if that item is not an IImagePoolItem2.
				IImagePoolObject2 imagePoolObject = GetModifiableImagePool();
				_item = imagePoolObject[iPos] as IImagePoolItem2;
			}
			else
			{
				_item = item;
			}

			_iItemId = iItemId;
			_iPos = iPos;
			_iIndex = iIndex;
			_bFrozen = bFrozen;
			_bEmbedded = bEmbedded;
		}

		public override object Undo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool();
			InsertItemToObjectWithConstantItemId(imagePoolObject, _item, _iPos);
			this.Editor.Model.Insert(_iIndex, _item.ID, _item.FileID, _item.ItemId, imagePoolObject.GetImageFromID(_item.ID));
			IFileReference file = ImagePoolUtilities.GetFileReferenceByItem(_item, Editor.ProjectHandle, Editor.ObjectGuid);
			if (file != null)
			{
				file.Embedded = _bEmbedded;
				// Only a true flag freezes the file; false leaves its frozen state unchanged.
				if (_bFrozen == true)
				{
					file.Freeze();
				}
			}
			return _item;
		}

		public override object Redo()
		{
			IImagePoolObject2 imagePoolObject = GetModifiableImagePool(); 
			IImagePoolItem item = imagePoolObject.GetImagePoolItemFromItemId(_iItemId);

			imagePoolObject.Remove(item);
			// The model index is resolved from the ItemId when Redo runs rather than from the
			// stored _iIndex.
			this.Editor.Model.Remove(this.Editor.Model.GetIndexOfItemId(_iItemId));
			return _item;
		}


		public override string Description
		{
			get { return String.Empty; }
		}
	}
}

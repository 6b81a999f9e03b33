/*
 * Defines undoable edits for an image pool editor, each pairing Undo with Redo against two stores
 * kept in step: the pool object and the editor's row Model. A shared abstract base holds the
 * editor and supplies the pool as a modifiable IImagePoolObject2, throwing if it cannot. The base
 * also refuses all merging and re-inserts items while keeping their item id, because later steps
 * find pool items and Model rows by that id. The concrete actions add an existing item, create an
 * item from stored embedded file bytes, reorder rows from saved id-to-index maps, and switch a
 * file reference's embedded or frozen state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Controls.Controls;

namespace PELTELOR.ElreVia.ImagePool
{
    internal abstract class AbstractImagePoolAction : IUndoableAction
    {
        public abstract string Description { get; }

        #region fields

        private ImagePoolEditor _editor;

        #endregion

        #region IUndoableAction Members

        public abstract object Undo();

        public abstract object Redo();
        #endregion

        #region ctor

        public AbstractImagePoolAction(ImagePoolEditor editor)
        {
            if (editor == null)
                throw new ArgumentNullException("editor");

            _editor = editor;
        }

        #endregion

        public ImagePoolEditor Editor
        {
            get { return this._editor; }
        }

        /// <summary>
        /// GetObjectToModify is called only for its effect; its return value is dropped and
        /// CurrentImagePool is read afterwards. Callers therefore get either a non-null
        /// IImagePoolObject2 or an InvalidOperationException, never null.
        /// </summary>
        public IImagePoolObject2 GetModifiableImagePool()
        {
            _editor.GetObjectToModify();

            IImagePoolObject imagePool = _editor.CurrentImagePool;

            if (imagePool == null)
                throw new InvalidOperationException("Cannot modify this object.");

            if ((imagePool is IImagePoolObject2) == false)
                throw new InvalidOperationException("The image pool object must implement IImagePoolObject2");

            return imagePool as IImagePoolObject2;
        }

        /// <summary>
        /// We cannot merge these actions.
        /// </summary>
        /// <param name="action">ignored</param>
        /// <returns>false</returns>
        public bool Merge(IUndoableAction action)
        {
            return false;
        }

        /// <summary>
        /// The cast needs the concrete ImagePoolItem, so any other IImagePoolItem fails with
        /// InvalidCastException before the pool changes. Example: an item whose ItemId is 7 is
        /// inserted; if Insert renumbered it, 7 is written back, so a later Undo that searches for
        /// 7 still finds it.
        /// </summary>
        internal void InsertItemToObjectWithConstantItemId(IImagePoolObject imagePoolObject, IImagePoolItem item, int iPos)
        {
            // ensure addrefed item id remains the same 
            // issue: TTVM index equals item id but was changed after undo->redo
            var im = (ImagePoolItem)item;
            var itemId = im.ItemId;

            imagePoolObject.Insert(iPos, item);

            im.ItemId = itemId;
        }
    }

    internal class AddImagePoolItemAction : AbstractImagePoolAction
    {
        IImagePoolItem2 _item;
        int _iItemId;
        int _iPos;

        public AddImagePoolItemAction(ImagePoolEditor editor,IImagePoolItem2 item, int iPos)
            : base(editor)
        {
            // This call is made only for its checks: an unmodifiable pool makes construction
            // throw, instead of failing later at the first Undo or Redo.
            this.GetModifiableImagePool();

            this._iPos = iPos;
            this._item = item;
            this._iItemId = item.ItemId;
        }

        public override object Undo()
        {
            IImagePoolObject2 imagePool = this.GetModifiableImagePool();

            // The item is looked up by item id; if it is no longer in the pool, Undo changes
            // neither the pool nor the Model.
            IImagePoolItem2 item = imagePool.GetImagePoolItemFromItemId(this._item.ItemId);

            if (item != null)
            {
                imagePool.Remove(item);
                base.Editor.Model.Remove(base.Editor.Model.GetIndexOfItemId(this._item.ItemId));
            }

            return null;
        }

        public override object Redo()
        {
            IImagePoolObject imagePool = this.GetModifiableImagePool();

            InsertItemToObjectWithConstantItemId(imagePool, _item, _iPos);

            // The row index is Count - 1, the last position after insertion, while the pool insert
            // used _iPos. With 3 items beforehand, the row goes to index 3. No image is passed for
            // the row.
            base.Editor.Model.Insert(imagePool.Count - 1, _item.ID, _item.FileID, _item.ItemId,null);

            return null;
        }

        public override string Description
        {
            get { return String.Empty; }
        }
    }

    internal class InsertImagePoolItemEmbeddedAction : AbstractImagePoolAction
    {
        private int _insertionIndex;
        private string _id;
        private string _fileID;
        private int _iItemId;
        private Byte[] _data;
        private bool _bFrozen;
        private bool _firstRedo = true;
        private bool _openEdit = true;

        internal InsertImagePoolItemEmbeddedAction(ImagePoolEditor editor, string id, string fileID, int iItemId, int index, bool openEdit, Byte[] data, bool bFrozen)
            : base(editor)
        {
            System.Diagnostics.Debug.Assert(id != null, "id != null");
            if (id == null)
                throw new ArgumentNullException("id");

            System.Diagnostics.Debug.Assert(fileID != null, "fileID != null");
            if (fileID == null)
                throw new ArgumentNullException("fileID");

            System.Diagnostics.Debug.Assert(data != null, "data != null");
            if (id == null)
                throw new ArgumentNullException("data");

            _id = id;
            _fileID = fileID;
            _iItemId = iItemId;
            _insertionIndex = index;
            _openEdit = openEdit;
            _data = data;
            _bFrozen = bFrozen;
        }

        public override string Description
        {
            get { return String.Empty; }
        }

        public override object Undo()
        {
            IImagePoolObject2 imagePoolObject = this.GetModifiableImagePool();
            Debug.Assert(imagePoolObject != null, "imagePoolObject != null");

            // _iItemId is overwritten by each Redo with the id of the item that Redo created. Undo
            // therefore removes the item from the latest Redo, not the id given to the
            // constructor.
            IImagePoolItem item = imagePoolObject.GetImagePoolItemFromItemId(_iItemId);

            imagePoolObject.Remove(item);
            base.Editor.Model.Remove(base.Editor.Model.GetIndexOfItemId(_iItemId));

            return null;
        }

        public override object Redo()
        {
            // The stored bytes are wrapped again on every Redo, so each Redo creates a new
            // embedded file reference from the same data.
            MemoryStream ms = new MemoryStream(this._data);

            IEngine engine = APEnvironment.Engine;

            IFileReferenceManager3 frm = engine.FileReferenceManager as IFileReferenceManager3;
            // Without an IFileReferenceManager3, Redo returns before touching the pool, the Model
            // or the view.
            if (frm == null)
                return null;
            
            IFileReference fr = frm.CreateEmbeddedExternalFile(this._fileID, base.Editor.ProjectHandle, base.Editor.ObjectGuid, ms);

            if (_bFrozen)
                fr.Freeze(); 

            IImagePoolObject2 imagePoolObject = GetModifiableImagePool();
            System.Diagnostics.Debug.Assert(imagePoolObject != null, "imagePoolObject != null");

            IImagePoolItem2 item = imagePoolObject.CreateItem();
            item.ID = this._id;
            // The item takes the FileId of the new reference; the _fileID passed in serves only as
            // input to CreateEmbeddedExternalFile.
            item.FileID = fr.FileId;

            _iItemId = item.ItemId;

            InsertItemToObjectWithConstantItemId(imagePoolObject, item, _insertionIndex);

            var info = ImagePoolUtilities.GetImageInfo(item, base.Editor.ProjectHandle, base.Editor.ObjectGuid);

            // Here, unlike AddImagePoolItemAction, the pool and the Model use the same index. The
            // row image is null when GetImageInfo returns null.
            base.Editor.Model.Insert(_insertionIndex, item.ID, item.FileID, item.ItemId,info?.Image);
            // Selection is cleared first, so the new row ends up as the only selected node before
            // it receives focus.
            base.Editor.TreeTableView.DeselectAll();
            base.Editor.TreeTableView.Nodes[_insertionIndex].Selected = true;
            base.Editor.TreeTableView.Nodes[_insertionIndex].Focus(0);

            // In-place editing of the first column starts at most once, because _firstRedo is
            // cleared afterwards. Redoing after an undo only selects the row.
            if ((_firstRedo) && (_openEdit))
            {
                base.Editor.TreeTableView.Nodes[_insertionIndex].BeginEdit(0);
                _firstRedo = false;
            }

            return null;
        }
    }

    internal class SortImagePoolColumnAction : AbstractImagePoolAction
    {
        #region fields
        private Dictionary<string,int> _idToIndexMappingBefore;
        private Dictionary<string,int> _idToIndexMappingAfter;

        #endregion

        #region ctor
        public SortImagePoolColumnAction(ImagePoolEditor editor,Dictionary<string,int> idToIndexMappingBefore,Dictionary<string,int> idToIndexMappingAfter)
			: base(editor)
        {
            _idToIndexMappingBefore = idToIndexMappingBefore;
            _idToIndexMappingAfter = idToIndexMappingAfter;
        }
        #endregion

        #region IUndoableAction Members

        /// <summary>
        /// Sorting touches only the Model, never the pool object, and never calls
        /// GetModifiableImagePool. Each map gives a row index per ID; for example, Before {A:0,
        /// B:1} and After {A:1, B:0} let Undo and Redo move between the two stored orders.
        /// </summary>
        public override object Undo()
        {
            Editor.Model.SortByIndexMapping(this._idToIndexMappingBefore);
            return null;
        } 

        public override object Redo()
        {
            Editor.Model.SortByIndexMapping(this._idToIndexMappingAfter);
            return null;
        }
        #endregion

        public override string Description
        {
            get { return String.Empty; }
        }
    }

    internal class ChangeImagePoolItemLinkTypeAction	: AbstractImagePoolAction, IUndoableAction
    {
        private int _iNode;
        private IFileReference _fr;
        private IImagePoolItem _item;

        /// <summary>
        /// These stay null until the first Redo records the reference's state; Undo restores
        /// nothing while they are still null.
        /// </summary>
        private bool? _bFrozenOld;
        private bool _bFrozenNew;
        private bool? _bEmbeddedOld;
        private bool _bEmbeddedNew;

        public ChangeImagePoolItemLinkTypeAction(ImagePoolEditor editor, int iNode, IFileReference fr, bool bFrozen, bool bEmbedded)
            : base (editor)
        {
            if (fr == null)
                throw new ArgumentNullException("fr");

            this._iNode = iNode;
            this._fr = fr;
            // The item is found by the reference's FileId once, at construction, and Undo and Redo
            // return that same item.
            this._item = this.GetModifiableImagePool().GetImagePoolItemFromFileID(fr.FileId);
            this._bFrozenNew = bFrozen;
            this._bEmbeddedNew = bEmbedded;
        }

        #region IUndoableAction Members

        public override object Undo()
        {
            // The current state is captured first, so a following Redo reapplies what was in place
            // before this Undo.
            this._bFrozenNew = this._fr.Frozen;
            this._bEmbeddedNew = this._fr.Embedded;

            if ((_bFrozenOld.HasValue) && (_bEmbeddedOld.HasValue))
            {
                // Embedded is cleared and then set to the stored value, so it always passes
                // through false. Only Freeze is called here; nothing in this method clears Frozen.
                this._fr.Embedded = false;
                this._fr.Embedded = this._bEmbeddedOld.Value;
                
                if (this._bFrozenOld == true)
                    this._fr.Freeze();
            }

            // The row at _iNode under the Model's Sentinel is cast to ImagePoolNode. A
            // value-changed event is then raised for it with its own parent, whether or not any
            // state was restored.
            ImagePoolNode child = (ImagePoolNode)this.Editor.Model.Sentinel.GetChild(this._iNode);
            this.Editor.Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(child.Parent, this._iNode, child));

            return _item;
        }

        public override object Redo()
        {
            this._bFrozenOld = this._fr.Frozen;
            this._bEmbeddedOld = this._fr.Embedded;
            
            this._fr.Embedded = false;
            this._fr.Embedded = this._bEmbeddedNew;
            
            if (this._bFrozenNew == true)
                this._fr.Freeze();

            ImagePoolNode child = (ImagePoolNode)this.Editor.Model.Sentinel.GetChild(this._iNode);
            this.Editor.Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(child.Parent, this._iNode, child));

            return this._item;
        }

        #endregion

        public override string Description
        {
            get { return String.Empty; }
        }
    }
}

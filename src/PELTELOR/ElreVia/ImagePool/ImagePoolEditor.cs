/*
 * Hosts an editor control for an image pool object. Each pool item is shown as a row in a
 * tree-table view backed by ImagePoolModel, and cell edits, dropped files, clipboard commands and
 * column sorts become undoable actions. The edited meta object is cached in _metaObject. Reads go
 * through GetObjectToRead or CurrentImagePool, and each write first calls GetObjectToModify, which
 * swaps the cache for a modifiable copy. Save hands that copy back to the object manager and
 * clears the cache, so the next access fetches a fresh read copy. LoadImagePool rebuilds the model
 * from the pool and restores the focused row. Every change runs through PerformUndoActions as one
 * compound undo step.
 */
namespace PELTELOR.ElreVia.ImagePool
{
    #region using directives

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Windows.Forms;

    using PELTELOR.ElreVia.Core;
    using PELTELOR.ElreVia.Core.Components;
    using PELTELOR.ElreVia.Core.External;
    using PELTELOR.ElreVia.Core.Objects;
    using PELTELOR.ElreVia.Core.OnlineHelp;
    using PELTELOR.ElreVia.Core.Views;
    using PELTELOR.ElreVia.Controls;
    using PELTELOR.ElreVia.Controls.Collections;
    using PELTELOR.ElreVia.Controls.Controls;
    using PELTELOR.ElreVia.Utilities;
    #endregion

    /// <summary>
    /// Two editors compare equal when they edit the same object of the same project, regardless of
    /// control instance. Find/replace positions pack an item id, a column and a character offset
    /// into one long.
    /// </summary>
    [TypeGuid("{65C6F69D-E8AF-445d-8450-066E0F2574B7}")]
    [AssociatedOnlineHelpTopic("elrevia.chm::/_cds_obj_image_pool.htm")]
    [AssociatedOnlineHelpTopic("core.frame.overview.chm::/image_pool.htm")]
    public class ImagePoolEditor : UserControl, IImagePoolEditor, IEditorView, IView, IEditor, IEditorBasedFindReplace, ISupportsMultiSelection
    {
        /// <summary>
        /// Set by SetObject. Together with _objectGuid it is the editor's identity in Equals and
        /// GetHashCode, and the key for every object manager request.
        /// </summary>
        private int _nProjectHandle;
        private Guid _objectGuid;
        /// <summary>
        /// Cached meta object, either a read copy or a modifiable copy. Null means the next
        /// CurrentImagePool or GetObjectToRead call fetches a fresh read copy. Save and Reload set
        /// it back to null.
        /// </summary>
        private IMetaObject _metaObject;
        /// <summary>
        /// Read once in SetObject. It is passed to the model on each load. While it is set,
        /// SelectIntern places no edit range in column 1.
        /// </summary>
        private bool _bRLECompression;
        /// <summary>
        /// Reentrancy guard for EnableImagePoolNodes, which runs from scroll, size, expand and
        /// collapse events.
        /// </summary>
        private bool _bInEnableImagePoolNodes;
        /// <summary>
        /// True while LoadImagePool runs. A nested call, for example from a change handler fired
        /// during the reload, returns at once instead of rebuilding the model twice.
        /// </summary>
        private bool _bInLoadSave;
        /// <summary>
        /// While true, Save returns without writing anything.
        /// </summary>
        private bool _bIgnoreSave;
        /// <summary>
        /// True for the length of a Save call. Reload checks it and does nothing while a save is in
        /// progress.
        /// </summary>
        private bool _bDuringSave;
        /// <summary>
        /// Created in the constructor. Every action added through PerformUndoActions and every undo
        /// or redo goes through this one manager.
        /// </summary>
        private IUndoManager _undoMgr;
        private ColumnWidthPreservingTreeTableView _treeTableView;
        private IContainer components;
        private ImagePoolModel _model = new ImagePoolModel();
        /// <summary>
        /// Row number focused before the last LoadImagePool, or -1 when no row had focus.
        /// StoreSelection writes it and RestoreSelection reads it.
        /// </summary>
        private int _nFocusedRow = -1;
        /// <summary>
        /// Key handed to the column-width-preserving view. It starts as the type guid with a
        /// suffix, and SetObject replaces it with a name-based guid derived from the edited object.
        /// </summary>
        private string _SUB_KEY = "{65C6F69D-E8AF-445d-8450-066E0F2574B7}_TTV";

        /// <summary>
        /// Standard edit command ids. CanExecuteStandardCommand and ExecuteStandardCommand compare
        /// incoming command guids against these to choose the action.
        /// </summary>
        private static readonly Guid GUID_EDITUNDO = new Guid("{9ECCAF22-3293-4165-943E-88C2C40B4A58}");
        private static readonly Guid GUID_EDITREDO = new Guid("{871B29A1-9E9F-47f9-A5CE-D56C40976743}");
        private static readonly Guid GUID_EDITCUT = new Guid("{586FB001-60CA-4dd1-A2F9-F9319EE13C95}");
        private static readonly Guid GUID_EDITCOPY = new Guid("{E76B8E0B-9247-41e7-93D5-80FE36AF9449}");
        private static readonly Guid GUID_EDITPASTE = new Guid("{73A7678B-2707-44f6-963B-8A4B3C05A331}");
        private static readonly Guid GUID_EDITDELETE = new Guid("{C5AAECF0-F55A-4864-871E-4584D1CCC9AF}");
        private static readonly Guid GUID_EDITSELECTALL = new Guid("{1C36CA5E-E26D-4edc-9AB7-C7D87690C328}");
        /// <summary>
        /// The row this editor changed or inserted last.
        /// </summary>
        private int _iLastChangedIndex = -1;

        /// <summary>
        /// The engine event subscription made here is removed again in Dispose.
        /// </summary>
        public ImagePoolEditor()
        {
            InitializeComponent();
            // Lets the editor refresh rows whose file reference was updated elsewhere; see
            // OnFileReferencePromptUpdate.
            APEnvironment.Engine.FileReferenceManager.FileReferencePromptUpdate += OnFileReferencePromptUpdate;
            HandleDestroyed += OnHandleDestroyed;
            // A separate undo manager per editor, so its undo history covers only this pool.
            _undoMgr = APEnvironment.CreateUndoMgr();
        }

        internal ImagePoolModel Model
        {
            get { return _model; }
        }

        internal TreeTableView TreeTableView
        {
            get { return _treeTableView; }
        }

        /// <summary>
        /// Forwards to the model. CanCut and CanDelete refuse while it is set; copy, paste and
        /// select-all do not check it.
        /// </summary>
        public bool ReadOnly
        {
            get { return _model.ReadOnly; }
            set { _model.ReadOnly = value; }
        }

        /// <summary>
        /// Besides disposing designer components, detaches from the engine's file reference event,
        /// so the engine no longer calls into a disposed control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing)
                APEnvironment.Engine.FileReferenceManager.FileReferencePromptUpdate -= OnFileReferencePromptUpdate;
            base.Dispose(disposing);
        }

        public override bool Equals(object obj)
        {
            ImagePoolEditor other = obj as ImagePoolEditor;
            return other != null && (_nProjectHandle == other._nProjectHandle && _objectGuid == other._objectGuid);
        }

        /// <summary>
        /// XORs the same two fields that Equals compares, so editors that are equal always produce
        /// the same hash.
        /// </summary>
        public override int GetHashCode()
        {
            return _nProjectHandle.GetHashCode() ^ _objectGuid.GetHashCode();
        }

        public IEditor Editor
        {
            get { return this; }
        }

        public void Mark(long nStartPosition, int nLength, object tag)
        {
        }

        public void UnmarkAll(object tag)
        {
        }

        /// <summary>
        /// Decodes a find/replace position and adds the matching row to the selection without
        /// clearing earlier selections; Select and the range overload clear first. The low part is
        /// the character offset, and ImagePosition splits the high part into item id and column.
        /// The row is found by a linear scan for the node whose ItemId matches, and nothing happens
        /// when no row matches.
        /// </summary>
        public void SelectIntern(long nPosition, int nLength)
        {
            long nPositionId;
            short nOffset;
            PositionHelper.SplitPosition(nPosition, out nPositionId, out nOffset);
            ImagePosition position = new ImagePosition(nPositionId);
            TreeTableViewNode nodeToSelect = null;
            for (int i = 0; i < _treeTableView.Nodes.Count; i++)
            {
                ImagePoolNode poolNode = _treeTableView.GetModelNode(_treeTableView.Nodes[i]) as ImagePoolNode;
                if (poolNode != null && poolNode.ItemId == position.ItemId)
                {
                    nodeToSelect = _treeTableView.Nodes[i];
                    break;
                }
            }
            if (nodeToSelect != null)
            {
                nodeToSelect.Selected = true;
                nodeToSelect.Focus(position.Column);
                nodeToSelect.EnsureVisible(position.Column);
                // An edit range is placed only when the column exists, the length is positive, and
                // the column is not 3. For example, column 0, offset 2 and length 3 mark
                // characters 2 to 4 of the ID cell.
                if (_treeTableView.Columns.Count > position.Column && nLength > 0 && position.Column != 3)
                {
                    // With RLE compression on, the file column gets selection and focus but no
                    // text range.
                    if (position.Column != 1 || !_bRLECompression)
                    {
                        _treeTableView.SetEditPositionOffset(nodeToSelect, position.Column, ControlPositionHelper.CombinePosition(nOffset, nLength), false);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the whole selection first, so afterwards exactly the one position is selected.
        /// </summary>
        public void Select(long nPosition, int nLength)
        {
            _treeTableView.DeselectAll();
            SelectIntern(nPosition, nLength);
        }

        /// <summary>
        /// Reports a position only when exactly one row is selected; otherwise it returns -1 and 0.
        /// The focused node and column give the item id and column, and the view's combined edit
        /// offset and length are repacked into a pool position.
        /// </summary>
        public void GetSelection(out long nPosition, out int nLength)
        {
            if (_treeTableView.SelectedNodes.Count == 1)
            {
                int nColumn = 0;
                TreeTableViewNode focusedNode = _treeTableView.GetFocusedNode(out nColumn);
                ImagePosition position = new ImagePosition();
                ImagePoolNode poolNode = (ImagePoolNode)_treeTableView.GetModelNode(focusedNode);
                position.ItemId = poolNode.ItemId;
                position.Column = nColumn;
                long nEditPosition = _treeTableView.GetEditPositionOffset(focusedNode, position.Column);
                int nOffset = 0;
                ControlPositionHelper.SplitPosition(nEditPosition, out nOffset, out nLength);
                nPosition = PositionHelper.CombinePosition(position.PositionId, (short)nOffset);
                // With no explicit edit range the whole cell counts as selected. For example, a
                // focused ID cell "logo" at offset 0 reports length 4.
                if (nLength == 0 && nColumn >= 0 && nColumn < focusedNode.CellValues.Count)
                {
                    nLength = focusedNode.CellValues[nColumn].ToString().Length;
                }
            }
            else
            {
                nPosition = -1L;
                nLength = 0;
            }
        }

        public int ComparePositions(long nPosition1, long nPosition2)
        {
            return 0;
        }

        /// <summary>
        /// The model is attached only here, once the control loads, and the file-name-changed
        /// subscription routes every cell edit to OnFileNameChanged. Initial column widths are set
        /// before the first load.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _treeTableView.Model = _model;
            _model.FileNameChanged += OnFileNameChanged;
            UpdateColumnWidths(true);
            LoadImagePool();
        }

        /// <summary>
        /// Writes "&lt;object name&gt;.cfg" into the project's folder, one "ID=FILE" line per row
        /// that has both an ID and a FileID. Only the text
        /// after the last '|' of the FileID is written, and both sides are upper-cased. For
        /// example, ID "logo" with FileID "a|b.png" gives "LOGO=B.PNG". Write errors go only to
        /// debug output.
        /// </summary>
        public void CreateFileList()
        {
            string stFileName = _metaObject.Name + ".cfg";
            string stProjectPath = APEnvironment.Engine.Projects.PrimaryProject.Path;
            // The file goes into the directory that contains the primary project's file, not into
            // the project file path itself.
            string stFilePath = Path.Combine(Path.GetDirectoryName(stProjectPath), stFileName);
            try
            {
                using (AuthFileStream stream = new AuthFileStream(stFilePath, FileMode.Create))
                {
                    // Flush and Close push the buffered text into the AuthFileStream before the
                    // using block disposes that stream.
                    StreamWriter writer = new StreamWriter(stream);
                    for (int i = 0; i < CurrentImagePool.Count; i++)
                    {
                        IImagePoolItem item = CurrentImagePool[i];
                        if (item.ID.Length != 0 && item.FileID.Length != 0)
                        {
                            string[] fileIdParts = item.FileID.Split('|');
                            writer.Write(string.Format("{0}={1}\r\n", item.ID.ToUpperInvariant(), fileIdParts[fileIdParts.Length - 1].ToUpperInvariant()));
                        }
                    }
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Fetches a read copy on demand when the cache was cleared. After GetObjectToModify it
        /// returns the pool of the modifiable copy, because both share _metaObject.
        /// </summary>
        internal IImagePoolObject CurrentImagePool
        {
            get
            {
                if (_metaObject == null)
                {
                    _metaObject = GetObjectToRead();
                }
                return (IImagePoolObject)_metaObject.Object;
            }
        }

        /// <summary>
        /// Returns an ID that is neither in the pool nor in reservedIDs; reservedIDs may be null. A
        /// numeric request is replaced by the plain counter: with "5" taken, the result is "1" if
        /// free, else "2", and so on. Any other name gets the counter appended, starting at 0: with
        /// "logo" taken, the result is "logo0", then "logo1".
        /// </summary>
        private string GetUniqueIDString(string stNewID, List<string> reservedIDs)
        {
            int nSuffix = 0;
            int nIndex = -1;
            if (ImagePoolUtilities.IsStringANumber(stNewID))
            {
                string stID = stNewID;
                while (CurrentImagePool.ContainsID(stID, out nIndex) || (reservedIDs != null && reservedIDs.Contains(stID)))
                {
                    nSuffix++;
                    stID = nSuffix.ToString();
                }
                return stID;
            }
            string stUniqueID = stNewID;
            while (CurrentImagePool.ContainsID(stUniqueID, out nIndex) || (reservedIDs != null && reservedIDs.Contains(stUniqueID)))
            {
                stUniqueID = stNewID + (nSuffix++).ToString();
            }
            return stUniqueID;
        }

        /// <summary>
        /// Keeps a row with empty ID and FileID available for typing in a new entry.
        /// </summary>
        private void CheckEmptyLine()
        {
            if (!HasEmptyLine())
            {
                CreateEmptyLine(CurrentImagePool as IImagePoolObject2);
            }
        }

        /// <summary>
        /// Adds a blank item as an undoable action, applied at once. The index is one before the
        /// end of the pool: with 3 items the blank goes in at index 2, and with none at index 0.
        /// Nothing happens when the pool lacks IImagePoolObject2.
        /// </summary>
        private void CreateEmptyLine(IImagePoolObject2 pool2)
        {
            if (pool2 == null)
            {
                return;
            }
            IImagePoolItem2 item = pool2.CreateItem();
            int nIndex = Math.Max(pool2.Count - 1, 0);
            IUndoableAction action = new AddImagePoolItemAction(this, item, nIndex);
            IUndoableAction[] actions = new IUndoableAction[1];
            actions[0] = action;
            PerformUndoActions(actions, true);
        }

        /// <summary>
        /// A row counts as empty only when both ID and FileID are empty strings. All rows are
        /// scanned, and any one match is enough.
        /// </summary>
        private bool HasEmptyLine()
        {
            bool bHasEmptyLine = false;
            for (int i = 0; i < CurrentImagePool.Count; i++)
            {
                IImagePoolItem item = CurrentImagePool[i];
                if (item.ID.Length == 0 && item.FileID.Length == 0)
                {
                    bHasEmptyLine = true;
                }
            }
            return bHasEmptyLine;
        }

        private void OnHandleDestroyed(object sender, EventArgs e)
        {
            _treeTableView.OnCloseObject();
        }

        /// <summary>
        /// When a file reference is updated, every item whose FileID equals that reference's id
        /// exactly drops its cached image. Items supporting IImagePoolItem3 reset their image info;
        /// others get a null Image. The view is reloaded once, and only if something matched. Any
        /// exception ends the handler without a message.
        /// </summary>
        private void OnFileReferencePromptUpdate(object sender, FileReferenceCancelEventArgs e)
        {
            try
            {
                string stFileId = e.FileReference.FileId;
                bool bChanged = false;
                for (int i = 0; i < CurrentImagePool.Count; i++)
                {
                    IImagePoolItem item = CurrentImagePool[i];
                    if (item.FileID.Equals(stFileId))
                    {
                        IImagePoolItem3 item3 = item as IImagePoolItem3;
                        if (item3 != null)
                        {
                            item3.ResetImageInfo();
                        }
                        else
                        {
                            item.Image = null;
                        }
                        bChanged = true;
                    }
                }
                if (bChanged)
                {
                    LoadImagePool();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a cell edit reported by the model into undoable pool changes. The parent node's ID
        /// locates the pool item, and the child node carries the edited ID and FileID. A negative
        /// ChildIndex means a new row is being inserted; otherwise the edited row index is
        /// remembered. Unchanged values end the call without any action.
        /// </summary>
        private void OnFileNameChanged(object sender, EventArgs e)
        {
            if (sender.Equals(_model))
            {
                TreeTableModelEventArgs args = e as TreeTableModelEventArgs;
                ImagePoolNode parentNode = args.Parent as ImagePoolNode;
                ImagePoolNode childNode = args.Child as ImagePoolNode;
                if (!CanAccessCurrentObject)
                {
                    return;
                }
                int nItemIndex = 0;
                if (!CurrentImagePool.ContainsID(parentNode.ID, out nItemIndex))
                {
                    return;
                }
                int nChildIndex = args.ChildIndex;
                bool bInsert = false;
                // For an insert _iLastChangedIndex advances from the row this editor touched last.
                if (nChildIndex < 0)
                {
                    bInsert = true;
                    _iLastChangedIndex++;
                }
                else
                {
                    _iLastChangedIndex = nChildIndex;
                }
                IImagePoolItem item = CurrentImagePool.GetImagePoolItem(nItemIndex);
                if (item.ID.Equals(childNode.ID) && item.FileID.Equals(childNode.FileID))
                {
                    return;
                }
                // IDs with a '.' are rejected with a message, and the reload puts the old value
                // back into the cell.
                if (childNode.ID.Contains("."))
                {
                    string stMessage = Strings.IDContainsPoint;
                    APEnvironment.Engine.MessageService.Error(stMessage);
                    LoadImagePool();
                    return;
                }
                // Without a modifiable copy the edit cannot be stored, so the reload discards it
                // from the view.
                if (GetObjectToModify() == null)
                {
                    LoadImagePool();
                    return;
                }
                // Fetched again because GetObjectToModify may have replaced _metaObject, and the
                // edit must apply to the modifiable pool.
                item = CurrentImagePool.GetImagePoolItem(nItemIndex);
                IImagePoolItem oldItem = (IImagePoolItem)((ICloneable)item).Clone();
                IImagePoolItem newItem = (IImagePoolItem)((ICloneable)item).Clone();
                newItem.FileID = childNode.FileID;
                // Uniqueness is enforced only when the ID actually changed, so an edit to the file
                // column keeps the item's own ID.
                if (!newItem.ID.Equals(childNode.ID))
                {
                    newItem.ID = GetUniqueIDString(childNode.ID, null);
                }
                IImageInfo imageInfo = null;
                if (newItem.FileID.Length > 0)
                {
                    // An empty ID is derived from the file name after the first '|' of the FileID.
                    // For example, FileID "lib|pic.png" gives "pic", made unique if that ID is
                    // taken.
                    if (newItem.ID.Length == 0 && newItem.FileID.Length > 0)
                    {
                        string stName = Path.GetFileNameWithoutExtension(newItem.FileID.Split('|')[1]);
                        newItem.ID = GetUniqueIDString(stName, null);
                    }
                    // Image loading errors are reported, but the row is still updated with
                    // whatever image info was returned.
                    imageInfo = ImagePoolUtilities.GetImageInfo(newItem, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
                    if (imageInfo.ImageAccessException != null)
                    {
                        APEnvironment.Engine.MessageService.Error(imageInfo.ImageAccessException.Message);
                    }
                    childNode.UpdateFromItem(newItem, imageInfo.Image);
                }
                if (bInsert)
                {
                    // A fresh item is created only for its ItemId. The insert action then places
                    // the edited ID and FileID at _iLastChangedIndex.
                    IImagePoolItem2 createdItem = (CurrentImagePool as IImagePoolObject2).CreateItem();
                    IUndoableAction insertAction = new InsertImagePoolItemAction(this, newItem.ID, newItem.FileID, createdItem.ItemId, _iLastChangedIndex, false);
                    IUndoableAction[] insertActions = new IUndoableAction[1];
                    insertActions[0] = insertAction;
                    PerformUndoActions(insertActions, true);
                    if (imageInfo != null)
                    {
                        // After the insert, the row at _iLastChangedIndex is refreshed with the
                        // loaded image and the view is told about the change.
                        TreeTableViewNode viewNode = _treeTableView.GetNodeAtRow(_iLastChangedIndex);
                        ImagePoolNode insertedNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                        if (insertedNode != null)
                        {
                            insertedNode.UpdateFromItem(newItem, imageInfo.Image);
                            Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(insertedNode, _iLastChangedIndex, insertedNode));
                        }
                    }
                }
                else
                {
                    // When the edited row was the blank entry line, a new blank item is appended
                    // at the pool's current end in the same compound step, so one undo reverts
                    // both.
                    bool bWasEmptyLine = false;
                    if (oldItem.ID.Length == 0 && oldItem.FileID.Length == 0)
                    {
                        bWasEmptyLine = true;
                    }
                    IUndoableAction changeAction = new ChangeImagePoolItemAction(this, oldItem, newItem, nItemIndex, nChildIndex);
                    IUndoableAction[] actions = null;
                    if (bWasEmptyLine)
                    {
                        actions = new IUndoableAction[2];
                    }
                    else
                    {
                        actions = new IUndoableAction[1];
                    }
                    actions[0] = changeAction;
                    if (bWasEmptyLine)
                    {
                        IImagePoolObject2 pool2 = CurrentImagePool as IImagePoolObject2;
                        if (pool2 != null)
                        {
                            IImagePoolItem2 emptyItem = pool2.CreateItem();
                            int nCount = pool2.Count;
                            IUndoableAction addAction = new AddImagePoolItemAction(this, emptyItem, nCount);
                            actions[1] = addAction;
                        }
                    }
                    PerformUndoActions(actions, true);
                }
                // A safety net: if the steps above left no blank row, one is added as a separate
                // undo step.
                CheckEmptyLine();
                UpdateColumnWidths(false);
            }
        }

        /// <summary>
        /// Computes default widths only once the handle exists, on the first call, and when the
        /// view has no stored widths. The usable width, minus the vertical scrollbar and two 3D
        /// borders, is split evenly. For example, width 400, scrollbar 17, border 2 and three
        /// columns give (400 - 17 - 4) / 3 = 126 each. The view always reapplies its widths at the
        /// end.
        /// </summary>
        private void UpdateColumnWidths(bool bInitial)
        {
            if (IsHandleCreated)
            {
                if (bInitial && _treeTableView.TTVColumnWidths.Length == 0)
                {
                    int nWidth = _treeTableView.Width - SystemInformation.VerticalScrollBarWidth - 2 * SystemInformation.Border3DSize.Width;
                    nWidth /= _treeTableView.Columns.Count;
                    for (int i = 0; i < _treeTableView.Columns.Count; i++)
                    {
                        _treeTableView.Columns[i].Width = nWidth;
                    }
                    int[] columnWidths = new int[_treeTableView.Columns.Count];
                    for (int i = 0; i < _treeTableView.Columns.Count; i++)
                    {
                        columnWidths[i] = _treeTableView.Columns[i].Width;
                    }
                    _treeTableView.TTVColumnWidths = columnWidths;
                }
            }
            LoadColumnWidths();
        }

        private void LoadColumnWidths()
        {
            _treeTableView.UpdateColumnWidths();
        }

        /// <summary>
        /// Rebuilds the model from the current pool inside one view update. The finally block
        /// sorts, restores the focus by row number and releases the reentrancy flag even when
        /// loading throws. Because the focus is restored by row and not by item, a reload that
        /// reorders rows may focus a different item.
        /// </summary>
        private void LoadImagePool()
        {
            if (_bInLoadSave)
            {
                return;
            }
            try
            {
                _bInLoadSave = true;
                _treeTableView.BeginUpdate();
                StoreSelection();
                if (CurrentImagePool != null)
                {
                    _model.Load(this, CurrentImagePool, _bRLECompression);
                }
                UpdateColumnWidths(false);
            }
            finally
            {
                _model.SortNodes();
                RestoreSelection();
                _treeTableView.EndUpdate();
                _bInLoadSave = false;
            }
        }

        /// <summary>
        /// Returns at once while Save is running. It first makes sure a blank row exists, which may
        /// modify and commit the object. It then drops a cached read copy, which the assertion says
        /// must not be a modifiable one, so the load below fetches fresh data.
        /// </summary>
        public void Reload()
        {
            if (_bDuringSave)
            {
                return;
            }
            CreateEmptyLineIfMissing();
            if (_metaObject != null)
            {
                Debug.Assert(!_metaObject.IsToModify);
                _metaObject = null;
            }
            else
            {
                GetObjectToRead();
            }
            LoadImagePool();
        }

        /// <summary>
        /// Adding the blank row needs a modifiable copy. The view is reloaded from that copy before
        /// the row is added, and Save(true) in the finally block commits the change even if adding
        /// fails.
        /// </summary>
        private void CreateEmptyLineIfMissing()
        {
            if (!HasEmptyLine())
            {
                try
                {
                    if (GetObjectToModify() != null)
                    {
                        LoadImagePool();
                        CreateEmptyLine(CurrentImagePool as IImagePoolObject2);
                    }
                }
                finally
                {
                    Save(true);
                }
            }
        }

        public Guid ObjectGuid
        {
            get { return _objectGuid; }
        }

        /// <summary>
        /// Must be called before the editor loads, because every object manager request uses the
        /// handle and guid stored here.
        /// </summary>
        public void SetObject(int nProjectHandle, Guid objectGuid)
        {
            _nProjectHandle = nProjectHandle;
            _objectGuid = objectGuid;
            _metaObject = GetObjectToRead();
            if (_metaObject != null)
            {
                // Derives a SHA-1 name-based guid from the plug-in's assembly guid, the object
                // guid and the object name, so each pool object keeps its own column widths. If
                // the object was not found, the default key stays.
                Guid subKeyGuid = GuidHelper.CreateNameBasedGuid(PlugInGuidAttribute.FromAssembly(Assembly.GetExecutingAssembly()).Guid, _metaObject.ObjectGuid, _metaObject.Name, GuidHelper.UUIDVersion.NameBasedSHA1);
                _SUB_KEY = subKeyGuid.ToString();
            }
            _treeTableView.SetSubKey(_SUB_KEY);
            _bRLECompression = ImagePoolUtilities.RLECompression(_metaObject);
        }

        public int ProjectHandle
        {
            get { return _nProjectHandle; }
        }

        /// <summary>
        /// Writes back only when the cache holds a modifiable copy; a read copy is left alone.
        /// After writing, the cache is cleared so the next access reads the committed state.
        /// </summary>
        public void Save(bool bCommit)
        {
            try
            {
                if (_bIgnoreSave)
                {
                    return;
                }
                _bDuringSave = true;
                if (_metaObject != null && APEnvironment.ObjectMgr.IsObjectToModify(_metaObject))
                {
                    APEnvironment.ObjectMgr.SetObject(_metaObject, bCommit, this);
                    _metaObject = null;
                }
            }
            finally
            {
                _bDuringSave = false;
            }
        }

        /// <summary>
        /// An invalid project handle counts as "object does not exist" instead of raising an
        /// exception.
        /// </summary>
        private bool CanAccessCurrentObject
        {
            get
            {
                try
                {
                    return APEnvironment.ObjectMgr.ExistsObject(_nProjectHandle, _objectGuid);
                }
                catch (InvalidProjectHandleException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the cached object whatever its kind, so after GetObjectToModify this is the
        /// modifiable copy.
        /// </summary>
        public IMetaObject GetObjectToRead()
        {
            if (_metaObject == null)
            {
                _metaObject = APEnvironment.ObjectMgr.GetObjectToRead(_nProjectHandle, _objectGuid);
            }
            return _metaObject;
        }

        /// <summary>
        /// Reuses the cache when it is already modifiable; otherwise it requests a modifiable copy
        /// and caches it. Any exception becomes null, and each caller treats null as "cannot edit"
        /// and stops.
        /// </summary>
        public IMetaObject GetObjectToModify()
        {
            try
            {
                if (_metaObject != null && APEnvironment.ObjectMgr.IsObjectToModify(_metaObject))
                {
                    return _metaObject;
                }
                _metaObject = APEnvironment.ObjectMgr.GetObjectToModify(_nProjectHandle, _objectGuid);
                return _metaObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Clears the selection, then selects and focuses the stored row, clamped to the last
        /// visible row. For example, stored row 7 with 5 visible rows selects row 4. The selected
        /// nodes are copied to an array first, so deselecting does not change the collection being
        /// enumerated.
        /// </summary>
        private void RestoreSelection()
        {
            int nRow = _nFocusedRow;
            TreeTableViewNode[] selectedNodes = new TreeTableViewNode[_treeTableView.SelectedNodes.Count];
            _treeTableView.SelectedNodes.CopyTo(selectedNodes, 0);
            foreach (TreeTableViewNode selectedNode in selectedNodes)
            {
                selectedNode.Selected = false;
            }
            if (nRow >= 0)
            {
                nRow = Math.Min(nRow, _treeTableView.VisibleRowCount - 1);
                TreeTableViewNode node = _treeTableView.GetNodeAtRow(nRow);
                node.Selected = true;
                node.Focus(0);
            }
        }

        private void StoreSelection()
        {
            TreeTableViewNode focusedNode = _treeTableView.FocusedNode;
            _nFocusedRow = focusedNode != null ? _treeTableView.GetRowOfNode(focusedNode) : -1;
        }

        /// <summary>
        /// Returns at once when already running or when the control is disposed. The flag is reset
        /// in finally, so an exception in the walk does not block later calls.
        /// </summary>
        private void EnableImagePoolNodes()
        {
            if (_bInEnableImagePoolNodes || IsDisposed)
            {
                return;
            }
            try
            {
                _bInEnableImagePoolNodes = true;
                TreeTableViewNode viewNode = _treeTableView.TopNode;
                ArrayList visibleNodes = new ArrayList();
                // Walks only the rows currently displayed, starting from the top row and following
                // the next visible node.
                for (; viewNode != null && viewNode.Displayed; viewNode = viewNode.NextVisibleNode)
                {
                    ImagePoolNode poolNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                    if (poolNode != null)
                    {
                        visibleNodes.Add(poolNode);
                    }
                }
            }
            finally
            {
                _bInEnableImagePoolNodes = false;
            }
        }

        /// <summary>
        /// The view is built with the default key; SetObject later switches it to the per-object
        /// key. Drag handlers are attached to both the view and the control, so files dropped on
        /// either are accepted.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ImagePoolEditor));
            _treeTableView = new ColumnWidthPreservingTreeTableView(_SUB_KEY);
            SuspendLayout();
            _treeTableView.AllowColumnReorder = false;
            _treeTableView.AutoRestoreSelection = false;
            _treeTableView.BackColor = SystemColors.Window;
            _treeTableView.BorderStyle = BorderStyle.FixedSingle;
            resources.ApplyResources(_treeTableView, "_treeTableView");
            _treeTableView.DoNotShrinkColumnsAutomatically = false;
            _treeTableView.ForceFocusOnClick = false;
            _treeTableView.GridLines = true;
            _treeTableView.HeaderStyle = ColumnHeaderStyle.Clickable;
            _treeTableView.ImmediateEdit = true;
            _treeTableView.Indent = 20;
            _treeTableView.KeepColumnWidthsAdjusted = false;
            _treeTableView.Model = null;
            _treeTableView.MultiSelect = true;
            _treeTableView.Name = "_treeTableView";
            _treeTableView.NoSearchStrings = false;
            _treeTableView.OnlyWhenFocused = false;
            _treeTableView.OpenEditOnDblClk = true;
            _treeTableView.ReadOnly = false;
            _treeTableView.Scrollable = true;
            _treeTableView.ShowLines = false;
            _treeTableView.ShowPlusMinus = false;
            _treeTableView.ShowRootLines = false;
            _treeTableView.ToggleOnDblClk = false;
            _treeTableView.ColumnClick += OnColumnClicked;
            _treeTableView.AfterCollapse += OnTreeTableViewAfterCollapse;
            _treeTableView.AfterExpand += OnTreeTableViewAfterExpand;
            _treeTableView.Scroll += OnTreeTableViewScroll;
            _treeTableView.SizeChanged += OnTreeTableViewSizeChanged;
            _treeTableView.DragDrop += _treeTableView_DragDrop;
            _treeTableView.DragEnter += _treeTableView_DragEnter;
            _treeTableView.MouseUp += OnTreeTableViewMouseUp;
            AllowDrop = true;
            Controls.Add(_treeTableView);
            Name = "ImagePoolEditor";
            resources.ApplyResources(this, "$this");
            DragDrop += _treeTableView_DragDrop;
            DragEnter += _treeTableView_DragEnter;
            ResumeLayout(false);
        }

        /// <summary>
        /// Maps the view's selection to model nodes in selection order. An entry is null when its
        /// model node is not an ImagePoolNode.
        /// </summary>
        private ImagePoolNode[] GetSelectedNodes()
        {
            ImagePoolNode[] selectedNodes = new ImagePoolNode[_treeTableView.SelectedNodes.Count];
            for (int i = 0; i < _treeTableView.SelectedNodes.Count; i++)
            {
                TreeTableViewNode viewNode = _treeTableView.SelectedNodes[i];
                ImagePoolNode poolNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                selectedNodes[i] = poolNode;
            }
            return selectedNodes;
        }

        private bool CanCut
        {
            get { return !_model.ReadOnly && GetSelectedNodes().Length != 0; }
        }

        /// <summary>
        /// Copy catches and reports its own errors, so Delete runs even when copying failed.
        /// </summary>
        private void Cut()
        {
            Copy();
            Delete();
        }

        private bool CanCopy
        {
            get { return GetSelectedNodes().Length != 0; }
        }

        /// <summary>
        /// Serializes the selected rows into a binary archive on the clipboard. Each non-blank row
        /// adds four entries: ID, FileID, the embedded file bytes (or null), and the frozen flag.
        /// Paste reads them back in the same groups of four. Bytes are included only for embedded
        /// file references.
        /// </summary>
        private void Copy()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                ImagePoolNode[] selectedNodes = GetSelectedNodes();
                MemoryStream stream = new MemoryStream();
                IArchiveWriter writer = APEnvironment.CreateBinaryArchiveWriter();
                Debug.Assert(writer != null);
                writer.Initialize(stream, Encoding.Unicode);
                ArchivableArrayList list = new ArchivableArrayList();
                for (int i = 0; i < selectedNodes.Length; i++)
                {
                    ImagePoolNode poolNode = selectedNodes[i];
                    if (poolNode.ID.Length != 0 || poolNode.FileID.Length != 0)
                    {
                        list.Add(poolNode.ID);
                        list.Add(poolNode.FileID);
                        IFileReference fileReference = ImagePoolUtilities.GetFileReferenceById(poolNode.FileID, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
                        bool bFrozen, bEmbedded;
                        if (fileReference != null)
                        {
                            bFrozen = fileReference.Frozen;
                            bEmbedded = fileReference.Embedded;
                        }
                        else
                        {
                            bFrozen = false;
                            bEmbedded = false;
                        }
                        byte[] data = null;
                        if (bEmbedded)
                        {
                            data = fileReference.GetPhysicalData();
                        }
                        list.Add(data);
                        list.Add(bFrozen);
                    }
                }
                writer.Save(list);
                stream.Close();
                // Stored as a plain byte[], which is the format CanPaste and Paste look for. It is
                // wrapped in a DataObject, because Mono drops a bare byte[] from the clipboard.
                Clipboard.SetDataObject(new DataObject(stream.GetBuffer()));
            }
            catch (Exception ex)
            {
                APEnvironment.Engine.MessageService.Error(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Any byte array on the clipboard counts as pasteable, and any clipboard exception counts
        /// as "cannot paste".
        /// </summary>
        private bool CanPaste
        {
            get
            {
                try
                {
                    IDataObject dataObject = Clipboard.GetDataObject();
                    return dataObject != null && dataObject.GetDataPresent(typeof(byte[]));
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Inserts the clipboard rows before the first selected row, or one before the end of the
        /// pool when nothing is selected. Each following row goes one index further. IDs are made
        /// unique against the pool and against the rows already pasted. For example, pasting two
        /// "logo" rows into a pool holding "logo" gives "logo0" and "logo1". All inserts form one
        /// undo step.
        /// </summary>
        private void Paste()
        {
            try
            {
                if (GetObjectToModify() == null)
                {
                    return;
                }
                _treeTableView.BeginUpdate();
                _model.BeginUpdate();
                ImagePoolNode[] selectedNodes = GetSelectedNodes();
                IDataObject dataObject = Clipboard.GetDataObject();
                if (dataObject != null && dataObject.GetDataPresent(typeof(byte[])))
                {
                    MemoryStream stream = new MemoryStream((byte[])dataObject.GetData(typeof(byte[])));
                    IArchiveReader reader = APEnvironment.CreateBinaryArchiveReader();
                    Debug.Assert(reader != null);
                    reader.Initialize(stream);
                    ArrayList values = (reader.Load() as ArchivableArrayList).ImagePool;
                    List<IUndoableAction> actions = new List<IUndoableAction>();
                    if (values != null)
                    {
                        if (GetObjectToModify() == null)
                        {
                            return;
                        }
                        int nValueIndex = 0;
                        // The index comes from the model's sentinel, which is the row's position
                        // in the model.
                        int nInsertIndex = selectedNodes.Length != 0 ? _model.Sentinel.GetIndex(selectedNodes[0]) : CurrentImagePool.Count - 1;
                        List<string> reservedIDs = new List<string>();
                        while (nValueIndex < values.Count)
                        {
                            string stID = (string)values[nValueIndex++];
                            string stFileID = (string)values[nValueIndex++];
                            byte[] data = (byte[])values[nValueIndex++];
                            bool bFrozen = (bool)values[nValueIndex++];
                            stID = GetUniqueIDString(stID, reservedIDs);
                            reservedIDs.Add(stID);
                            // Rows that carried embedded bytes are inserted as embedded references
                            // with their frozen flag; others only reference the FileID.
                            if (data != null)
                            {
                                actions.Add(new InsertImagePoolItemEmbeddedAction(this, stID, stFileID, 0, nInsertIndex, false, data, bFrozen));
                            }
                            else
                            {
                                actions.Add(new InsertImagePoolItemAction(this, stID, stFileID, 0, nInsertIndex, false));
                            }
                            nInsertIndex++;
                        }
                    }
                    stream.Close();
                    PerformUndoActions(actions.ToArray(), true);
                }
            }
            catch
            {
            }
            finally
            {
                // The model and view updates are ended in finally, so an exception, which is
                // swallowed here, still leaves the view repainting.
                _model.EndUpdate();
                _treeTableView.EndUpdate();
            }
        }

        private bool CanDelete
        {
            get { return !_model.ReadOnly && GetSelectedNodes().Length != 0; }
        }

        /// <summary>
        /// Removes the selected non-blank rows whose ID is found in the pool, as one undo step. The
        /// SortedList orders the entries by pool item index, and the action array is filled back to
        /// front. As a result, items are removed from the highest pool index down, and earlier
        /// removals never shift the pool index of a later one.
        /// </summary>
        private void Delete()
        {
            if (GetObjectToModify() == null)
            {
                return;
            }
            try
            {
                _treeTableView.BeginUpdate();
                _model.BeginUpdate();
                SortedList<int, Tuple<int, ImagePoolNode>> itemsToRemove = new SortedList<int, Tuple<int, ImagePoolNode>>();
                int nCount = 0;
                for (int i = 0; i < _treeTableView.SelectedNodes.Count; i++)
                {
                    TreeTableViewNode viewNode = _treeTableView.SelectedNodes[i];
                    ImagePoolNode poolNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                    int nNodeIndex = viewNode.Index;
                    int nItemIndex = 0;
                    if (poolNode.ID.Length != 0 || poolNode.FileID.Length != 0)
                    {
                        if (CurrentImagePool.ContainsID(poolNode.ID, out nItemIndex))
                        {
                            itemsToRemove.Add(nItemIndex, new Tuple<int, ImagePoolNode>(nNodeIndex, poolNode));
                            nCount++;
                        }
                    }
                }
                if (nCount != 0)
                {
                    IUndoableAction[] actions = new IUndoableAction[nCount];
                    int nPosition = 1;
                    IList<int> itemIndices = itemsToRemove.Keys;
                    foreach (KeyValuePair<int, Tuple<int, ImagePoolNode>> entry in itemsToRemove)
                    {
                        int nItemIndex = entry.Key;
                        int nNodeIndex = entry.Value.Item1;
                        ImagePoolNode poolNode = entry.Value.Item2;
                        int nShift = 0;
                        // Counts the entries removed before this one whose row lies above it,
                        // because each of them moves this row up by one. For example, rows 1 and 3
                        // with item indices 5 and 2: item 5 (row 1) is removed first, so item 2 is
                        // removed at row 3 - 1 = 2.
                        for (int j = nPosition; j < nCount; j++)
                        {
                            if (nNodeIndex > itemsToRemove[itemIndices[j]].Item1)
                            {
                                nShift++;
                            }
                        }
                        IImagePoolItem2 item = (IImagePoolItem2)CurrentImagePool.GetImagePoolItem(nItemIndex);
                        IFileReference fileReference = ImagePoolUtilities.GetFileReferenceById(item.FileID, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
                        bool bFrozen, bEmbedded;
                        if (fileReference != null)
                        {
                            bFrozen = fileReference.Frozen;
                            bEmbedded = fileReference.Embedded;
                        }
                        else
                        {
                            bFrozen = false;
                            bEmbedded = false;
                        }
                        IUndoableAction action = new RemoveImagePoolItemAction(this, item, poolNode.ItemId, nItemIndex, nNodeIndex - nShift, bFrozen, bEmbedded);
                        actions[nCount - nPosition] = action;
                        nPosition++;
                    }
                    PerformUndoActions(actions, true);
                }
                // Once the selection is gone, the last row gets focus so keyboard commands still
                // have a target.
                if (GetSelectedNodes().Length == 0 && _treeTableView.Nodes.Count > 0)
                {
                    int nLastIndex = _treeTableView.Nodes.Count - 1;
                    _treeTableView.Nodes[nLastIndex].Selected = true;
                    _treeTableView.Nodes[nLastIndex].Focus(0);
                }
            }
            finally
            {
                _model.EndUpdate();
                _treeTableView.EndUpdate();
            }
        }

        /// <summary>
        /// Needs at least two rows, because SelectAll never selects the last one.
        /// </summary>
        private bool CanSelectAll
        {
            get { return _treeTableView.Nodes.Count > 1; }
        }

        private void SelectAll()
        {
            try
            {
                _treeTableView.BeginUpdate();
                // Selects every visible row except the last, which has no next visible node.
                for (TreeTableViewNode node = _treeTableView.Nodes.Count > 0 ? _treeTableView.Nodes[0] : null; node != null; node = node.NextVisibleNode)
                {
                    if (node.NextVisibleNode != null)
                    {
                        node.Selected = true;
                    }
                }
            }
            finally
            {
                _treeTableView.EndUpdate();
            }
        }

        /// <summary>
        /// Lets callers group several PerformUndoActions calls into one undo step through the same
        /// manager.
        /// </summary>
        public void BeginCompoundAction()
        {
            _undoMgr.BeginCompoundAction(string.Empty);
        }

        public void EndCompoundAction()
        {
            _undoMgr.EndCompoundAction();
        }

        /// <summary>
        /// Records the actions as one compound undo step. With bRedo true each action is applied
        /// first and then recorded; with false it is only recorded, for changes already made, such
        /// as a column sort. Null entries are skipped.
        /// </summary>
        public void PerformUndoActions(IUndoableAction[] actions, bool bRedo)
        {
            Debug.Assert(actions != null);
            try
            {
                _undoMgr.BeginCompoundAction(string.Empty);
                foreach (IUndoableAction action in actions)
                {
                    if (action != null)
                    {
                        if (bRedo)
                        {
                            action.Redo();
                        }
                        _undoMgr.AddAction(action);
                    }
                }
            }
            catch
            {
                // On failure, every non-null action is undone, including ones that were never
                // applied. Errors from undoing are ignored, and the original exception is
                // rethrown. The compound step is still closed in finally.
                try
                {
                    foreach (IUndoableAction action in actions)
                    {
                        if (action != null)
                        {
                            action.Undo();
                        }
                    }
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                _undoMgr.EndCompoundAction();
            }
        }

        public bool CanExecuteStandardCommand(Guid commandGuid)
        {
            if (commandGuid == GUID_EDITUNDO)
            {
                return _undoMgr.CanUndo;
            }
            if (commandGuid == GUID_EDITREDO)
            {
                return _undoMgr.CanRedo;
            }
            if (commandGuid == GUID_EDITCUT)
            {
                return CanCut;
            }
            if (commandGuid == GUID_EDITCOPY)
            {
                return CanCopy;
            }
            if (commandGuid == GUID_EDITPASTE)
            {
                return CanPaste;
            }
            if (commandGuid == GUID_EDITDELETE)
            {
                return CanDelete;
            }
            // Unknown command ids yield false.
            return commandGuid == GUID_EDITSELECTALL && CanSelectAll;
        }

        public void ExecuteStandardCommand(Guid commandGuid)
        {
            if (commandGuid == GUID_EDITUNDO)
            {
                // Undo and redo change the object, so both need a modifiable copy. The view is
                // reloaded only when the manager reports success as a boolean true.
                if (GetObjectToModify() == null)
                {
                    return;
                }
                object result = _undoMgr.Undo();
                if (result is bool && (bool)result)
                {
                    LoadImagePool();
                    Invalidate();
                }
            }
            else if (commandGuid == GUID_EDITREDO)
            {
                if (GetObjectToModify() == null)
                {
                    return;
                }
                object result = _undoMgr.Redo();
                if (result is bool && (bool)result)
                {
                    LoadImagePool();
                    Invalidate();
                }
            }
            if (commandGuid == GUID_EDITCUT)
            {
                Cut();
                return;
            }
            if (commandGuid == GUID_EDITCOPY)
            {
                Copy();
                return;
            }
            if (commandGuid == GUID_EDITPASTE)
            {
                Paste();
                return;
            }
            if (commandGuid == GUID_EDITDELETE)
            {
                Delete();
                return;
            }
            if (commandGuid == GUID_EDITSELECTALL)
            {
                SelectAll();
            }
        }

        /// <summary>
        /// Sorts the model by the clicked column and records each ID's position before and after
        /// the sort. The action is added without redo, because the sort is already done and undo
        /// only has to restore the old order.
        /// </summary>
        private void OnColumnClicked(object sender, ColumnClickEventArgs e)
        {
            Dictionary<string, int> oldOrder = new Dictionary<string, int>();
            for (int i = 0; i < _model.Sentinel.ChildCount; i++)
            {
                ImagePoolNode poolNode = (ImagePoolNode)_model.Sentinel.GetChild(i);
                oldOrder.Add(poolNode.ID, i);
            }
            Dictionary<string, int> newOrder = new Dictionary<string, int>();
            _model.SortByColumn(e.Column);
            for (int i = 0; i < _model.Sentinel.ChildCount; i++)
            {
                ImagePoolNode poolNode = (ImagePoolNode)_model.Sentinel.GetChild(i);
                newOrder.Add(poolNode.ID, i);
            }
            IUndoableAction action = new SortImagePoolColumnAction(this, oldOrder, newOrder);
            IUndoableAction[] actions = new IUndoableAction[1];
            actions[0] = action;
            PerformUndoActions(actions, false);
        }

        /// <summary>
        /// A resize may change which rows are displayed, so the displayed rows are walked again.
        /// </summary>
        private void OnTreeTableViewSizeChanged(object sender, EventArgs e)
        {
            UpdateColumnWidths(false);
            EnableImagePoolNodes();
        }

        public Control Control
        {
            get { return this; }
        }

        public Control[] Panes
        {
            get { return new Control[] { this }; }
        }

        /// <summary>
        /// The same small icon serves both sizes.
        /// </summary>
        public Icon LargeIcon
        {
            get { return SmallIcon; }
        }

        /// <summary>
        /// Looks up the name on every access, so a renamed object shows its new caption.
        /// </summary>
        public string Caption
        {
            get { return APEnvironment.ObjectMgr.GetMetaObjectStub(_nProjectHandle, _objectGuid).Name; }
        }

        public string Description
        {
            get { return APEnvironment.ObjectMgr.GetFullName(_nProjectHandle, _objectGuid); }
        }

        /// <summary>
        /// Both the default and the only allowed docking position are Float.
        /// </summary>
        public DockingPosition DefaultDockingPosition
        {
            get { return DockingPosition.Float; }
        }

        public Icon SmallIcon
        {
            get { return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolSmall.ico"); }
        }

        public DockingPosition PossibleDockingPositions
        {
            get { return DockingPosition.Float; }
        }

        private void OnTreeTableViewScroll(object sender, EventArgs e)
        {
            EnableImagePoolNodes();
        }

        private void OnTreeTableViewAfterCollapse(object sender, TreeTableViewEventArgs e)
        {
            EnableImagePoolNodes();
        }

        private void OnTreeTableViewAfterExpand(object sender, TreeTableViewEventArgs e)
        {
            EnableImagePoolNodes();
        }

        /// <summary>
        /// Only file drops are accepted, as a copy. For other data the effect is left unchanged.
        /// </summary>
        private void _treeTableView_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Adds one pool item per dropped file, each as its own undo step. The ID comes from the
        /// file name without extension, made unique. The file reference follows the last chosen
        /// reference mode: Link keeps it unembedded, any other mode embeds it, and Embed also
        /// freezes it. The item is inserted one before the end of the pool, and that row is then
        /// refreshed with the loaded image.
        /// </summary>
        private void _treeTableView_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // A modifiable copy is requested once, before the loop, so all dropped files go
                // into the same copy.
                if (GetObjectToModify() == null)
                {
                    return;
                }
                IImagePoolObject2 pool2 = CurrentImagePool as IImagePoolObject2;
                foreach (string stFilePath in (string[])e.Data.GetData(DataFormats.FileDrop))
                {
                    IImagePoolItem2 item = pool2.CreateItem();
                    string stName = Path.GetFileNameWithoutExtension(stFilePath);
                    item.ID = GetUniqueIDString(stName, null);
                    IFileReference fileReference = ImagePoolUtilities.GetFileReferenceByPath(stFilePath, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
                    if (fileReference != null)
                    {
                        fileReference.Embedded = false;
                        if (OptionHelper.LastReferenceMode != ReferenceMode.Link)
                        {
                            fileReference.Embedded = true;
                            if (OptionHelper.LastReferenceMode == ReferenceMode.Embed)
                            {
                                fileReference.Freeze();
                            }
                        }
                        fileReference.AutoUpdateMode = OptionHelper.LastAutoUpdateMode;
                        item.FileID = fileReference.FileId;
                    }
                    _iLastChangedIndex = pool2.Count - 1;
                    IUndoableAction action = new InsertImagePoolItemAction(this, item.ID, item.FileID, item.ItemId, _iLastChangedIndex, false);
                    IUndoableAction[] actions = new IUndoableAction[1];
                    actions[0] = action;
                    PerformUndoActions(actions, true);
                    IImageInfo imageInfo = ImagePoolUtilities.GetImageInfo(item, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
                    if (imageInfo.ImageAccessException != null)
                    {
                        APEnvironment.Engine.MessageService.Error(imageInfo.ImageAccessException.Message);
                    }
                    if (imageInfo != null)
                    {
                        TreeTableViewNode viewNode = _treeTableView.GetNodeAtRow(_iLastChangedIndex);
                        ImagePoolNode poolNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                        if (poolNode != null)
                        {
                            poolNode.UpdateFromItem(item, imageInfo.Image);
                            Model.RaiseTTVValueChanged(new TreeTableModelEventArgs(poolNode, _iLastChangedIndex, poolNode));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Row indices come from the view nodes' Index, in selection order.
        /// </summary>
        internal int[] SelectedRowIndices
        {
            get
            {
                List<int> indices = new List<int>();
                foreach (TreeTableViewNode node in _treeTableView.SelectedNodes)
                {
                    indices.Add(node.Index);
                }
                return indices.ToArray();
            }
        }

        /// <summary>
        /// Inserts an empty-file item at the given index, with an ID made unique starting from the
        /// empty string. Nothing happens when no modifiable copy is available.
        /// </summary>
        internal void InsertNewImage(int insertionIndex)
        {
            if (GetObjectToModify() == null)
            {
                return;
            }
            IImagePoolObject2 pool = GetObjectToModify().Object as IImagePoolObject2;
            Debug.Assert(pool != null, "pool != null");
            IImagePoolItem2 item = pool.CreateItem();
            PerformUndoActions(new IUndoableAction[] { new InsertImagePoolItemAction(this, GetUniqueIDString(string.Empty, null), "", item.ItemId, insertionIndex, true) }, true);
        }

        /// <summary>
        /// Right-clicking opens the frame's context menu at the mouse position within this control.
        /// </summary>
        private void OnTreeTableViewMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                APEnvironment.Engine.Frame.DisplayContextMenu(Guid.Empty, null, null, Control, e.Location);
            }
        }

        /// <summary>
        /// Replaces a text range in the ID (column 0) or FileID (column 1) of the item at the given
        /// position, as one undo step. It returns false when the item's ID is no longer in the
        /// pool. The item is edited in place and then cloned as the new state for the change
        /// action.
        /// </summary>
        public bool UndoableReplace(long nPosition, int nLength, string stReplacement)
        {
            long nPositionId;
            short nOffset;
            PositionHelper.SplitPosition(nPosition, out nPositionId, out nOffset);
            ImagePosition position = new ImagePosition(nPositionId);
            IImagePoolObject2 pool2 = CurrentImagePool as IImagePoolObject2;
            if (pool2 == null)
            {
                throw new InvalidOperationException("The image pool object must implement IImagePoolObject2");
            }
            IImagePoolItem item = pool2.GetImagePoolItemFromItemId(position.ItemId);
            IImagePoolItem oldItem = (IImagePoolItem)((ICloneable)item).Clone();
            int nItemIndex = 0;
            if (!pool2.ContainsID(oldItem.ID, out nItemIndex))
            {
                return false;
            }
            int nNodeIndex = 0;
            // The row index defaults to 0 when no row shows this item.
            for (int i = 0; i < _treeTableView.Nodes.Count; i++)
            {
                ImagePoolNode poolNode = _treeTableView.GetModelNode(_treeTableView.Nodes[i]) as ImagePoolNode;
                if (poolNode != null && poolNode.ItemId == position.ItemId)
                {
                    nNodeIndex = _treeTableView.Nodes[i].Index;
                    break;
                }
            }
            string stValue = string.Empty;
            switch (position.Column)
            {
                case 0:
                    stValue = item.ID;
                    break;
                case 1:
                    stValue = item.FileID;
                    break;
            }
            // Offsets in the file column count from just after the first '|', so the offset is
            // moved past the pipe. For example, FileID "lib|pic.png", offset 0, length 3 and
            // replacement "img" give "lib|img.png". A pipe at index 0 leaves the offset unchanged.
            if (position.Column == 1)
            {
                int nPipeIndex = stValue.IndexOf('|');
                if (nPipeIndex > 0)
                {
                    nOffset += (short)(nPipeIndex + 1);
                }
            }
            stValue = stValue.Remove(nOffset, nLength);
            stValue = stValue.Insert(nOffset, stReplacement);
            switch (position.Column)
            {
                case 0:
                    item.ID = stValue;
                    break;
                case 1:
                    item.FileID = stValue;
                    break;
            }
            IImagePoolItem newItem = (IImagePoolItem)((ICloneable)item).Clone();
            IUndoableAction action = new ChangeImagePoolItemAction(this, oldItem, newItem, nItemIndex, nNodeIndex);
            IUndoableAction[] actions = new IUndoableAction[1];
            actions[0] = action;
            PerformUndoActions(actions, true);
            return true;
        }

        /// <summary>
        /// Returns one range per selected pool row, always for column 0, using the view's edit
        /// offset and length for that cell. With nothing selected it yields a single (-1, 0) range.
        /// The iterator runs lazily, so the selection is read when the result is enumerated.
        /// </summary>
        public IEnumerable<SourceRange> GetSelection()
        {
            if (_treeTableView.SelectedNodes.Count > 0)
            {
                foreach (TreeTableViewNode viewNode in _treeTableView.SelectedNodes)
                {
                    ImagePosition position = new ImagePosition();
                    ImagePoolNode poolNode = _treeTableView.GetModelNode(viewNode) as ImagePoolNode;
                    if (poolNode != null)
                    {
                        position.ItemId = poolNode.ItemId;
                        position.Column = 0;
                        long nEditPosition = _treeTableView.GetEditPositionOffset(viewNode, position.Column);
                        int nOffset = 0;
                        int nLength = 0;
                        ControlPositionHelper.SplitPosition(nEditPosition, out nOffset, out nLength);
                        long nPosition = PositionHelper.CombinePosition(position.PositionId, (short)nOffset);
                        yield return new SourceRange(nPosition, nLength);
                    }
                }
            }
            else
            {
                yield return new SourceRange(-1L, 0);
            }
        }

        /// <summary>
        /// Clears the selection, then adds each range through SelectIntern, so all given ranges end
        /// up selected together.
        /// </summary>
        public void Select(IEnumerable<SourceRange> selection)
        {
            TreeTableViewNode[] selectedNodes = new TreeTableViewNode[_treeTableView.SelectedNodes.Count];
            _treeTableView.SelectedNodes.CopyTo(selectedNodes, 0);
            foreach (TreeTableViewNode selectedNode in selectedNodes)
            {
                selectedNode.Selected = false;
            }
            foreach (SourceRange range in selection)
            {
                SelectIntern(range.Position, range.Length);
            }
        }
    }
}

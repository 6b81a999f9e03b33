// Part of the stand-in of the environment's controls library: the tree-table view control. It
// shows the root nodes of its model as flat rows under a header, one column per model column,
// each cell drawn by the column's renderer and edited in place through the column's editor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Collections;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public class TreeTableView : Control
    {
        private static readonly Color SelectionColor = Color.FromArgb(204, 232, 255);
        private readonly List<TreeTableViewNode> _rows = new List<TreeTableViewNode>();
        private readonly List<TreeTableViewNode> _selected = new List<TreeTableViewNode>();
        private readonly List<TreeTableViewColumn> _columns = new List<TreeTableViewColumn>();
        private readonly TreeTableViewNodeCollection _nodes;
        private readonly TreeTableViewNodeCollection _selectedNodes;
        private readonly TreeTableViewColumnCollection _columnCollection;
        private readonly VScrollBar _scrollBar = new VScrollBar();
        private readonly ToolTip _toolTip = new ToolTip();
        private AbstractTreeTableModel _model;
        private TreeTableViewNode _focusedNode;
        private TreeTableViewNode _anchorNode;
        private int _nFocusedColumn;
        private int _nTopRow;
        private int _nUpdateCount;
        private bool _bSettingScrollBar;
        private TreeTableViewNode _editNode;
        private int _nEditColumn;
        private Control _editControl;
        private ITreeTableViewEditor _editEditor;
        private int _nResizeColumn = -1;
        private int _nResizeStartX;
        private int _nResizeStartWidth;
        private int _nPressedColumn = -1;
        private string _stToolTip = string.Empty;
        private BorderStyle _borderStyle = BorderStyle.Fixed3D;
        private ColumnHeaderStyle _headerStyle = ColumnHeaderStyle.Clickable;
        private bool _bGridLines;
        private bool _bScrollable = true;

        public TreeTableView()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
            _nodes = new TreeTableViewNodeCollection(_rows);
            _selectedNodes = new TreeTableViewNodeCollection(_selected);
            _columnCollection = new TreeTableViewColumnCollection(_columns);
            MultiSelect = true;
            BackColor = SystemColors.Window;
            // Dropped files reach the DragEnter/DragDrop handlers subscribed on the view.
            AllowDrop = true;
            _scrollBar.Visible = false;
            _scrollBar.ValueChanged += OnScrollBarValueChanged;
            Controls.Add(_scrollBar);
        }

        public event ColumnClickEventHandler ColumnClick;
        public event EventHandler ColumnWidthChanged;
        public event EventHandler Scroll;
#pragma warning disable 67
        // Never raised: the rows are flat, nothing expands or collapses.
        public event EventHandler<TreeTableViewEventArgs> AfterCollapse;
        public event EventHandler<TreeTableViewEventArgs> AfterExpand;
#pragma warning restore 67

        // Stored only. The stand-in shows flat rows without tree lines, keeps the column widths it
        // is given, never reorders columns and restores no selection by itself, which is what the
        // plug-in asks for with these settings.
        public bool AllowColumnReorder { get; set; }
        public bool AutoRestoreSelection { get; set; }
        public bool DoNotShrinkColumnsAutomatically { get; set; }
        public bool ForceFocusOnClick { get; set; }
        public int Indent { get; set; }
        public bool KeepColumnWidthsAdjusted { get; set; }
        public bool NoSearchStrings { get; set; }
        public bool OnlyWhenFocused { get; set; }
        public bool ShowLines { get; set; }
        public bool ShowPlusMinus { get; set; }
        public bool ShowRootLines { get; set; }
        public bool ToggleOnDblClk { get; set; }

        // Typing a character on the focused cell begins its edit with that character.
        public bool ImmediateEdit { get; set; }
        public bool MultiSelect { get; set; }
        public bool OpenEditOnDblClk { get; set; }
        public bool ReadOnly { get; set; }

        public bool GridLines
        {
            get { return _bGridLines; }
            set { _bGridLines = value; Redraw(); }
        }

        // Clickable raises ColumnClick on a header click; None hides the header.
        public ColumnHeaderStyle HeaderStyle
        {
            get { return _headerStyle; }
            set { _headerStyle = value; UpdateScrollBar(); Redraw(); }
        }

        public bool Scrollable
        {
            get { return _bScrollable; }
            set { _bScrollable = value; UpdateScrollBar(); }
        }

        public BorderStyle BorderStyle
        {
            get { return _borderStyle; }
            set { _borderStyle = value; UpdateScrollBar(); Redraw(); }
        }

        public AbstractTreeTableModel Model
        {
            get { return _model; }
            set
            {
                if (_model == value)
                {
                    return;
                }
                EndEditInternal(true);
                if (_model != null)
                {
                    _model.Changed -= OnModelChanged;
                    _model.UnderlyingModel.StructureChanged -= OnModelStructureChanged;
                }
                _model = value;
                if (_model != null)
                {
                    _model.Changed += OnModelChanged;
                    _model.UnderlyingModel.StructureChanged += OnModelStructureChanged;
                }
                SyncWithModel();
            }
        }

        public TreeTableViewNodeCollection Nodes { get { return _nodes; } }

        // The selected rows, in row order.
        public TreeTableViewNodeCollection SelectedNodes { get { return _selectedNodes; } }

        public TreeTableViewColumnCollection Columns { get { return _columnCollection; } }

        // The same columns as Columns.
        public TreeTableViewColumnCollection Columns2 { get { return _columnCollection; } }

        public TreeTableViewNode FocusedNode { get { return _focusedNode; } }

        public TreeTableViewNode TopNode { get { return GetNodeAtRow(_nTopRow); } }

        // Every row counts: no row is hidden inside a collapsed parent.
        public int VisibleRowCount { get { return _rows.Count; } }

        public TreeTableViewNode GetFocusedNode(out int nColumnIndex)
        {
            nColumnIndex = _nFocusedColumn;
            return _focusedNode;
        }

        public ITreeTableNode GetModelNode(TreeTableViewNode node)
        {
            return node != null ? node.ModelNode : null;
        }

        public TreeTableViewNode GetNodeAtRow(int nRow)
        {
            return nRow >= 0 && nRow < _rows.Count ? _rows[nRow] : null;
        }

        public int GetRowOfNode(TreeTableViewNode node)
        {
            return node != null && node.View == this ? node.Row : -1;
        }

        public void DeselectAll()
        {
            foreach (TreeTableViewNode node in _selected)
            {
                node.IsSelected = false;
            }
            _selected.Clear();
            Redraw();
        }

        // Painting waits for the last EndUpdate; the rows follow the model at once.
        public void BeginUpdate()
        {
            _nUpdateCount++;
        }

        public void EndUpdate()
        {
            if (_nUpdateCount > 0 && --_nUpdateCount == 0)
            {
                Invalidate();
            }
        }

        // Without a node, or with bCancelEdit, an open edit is dropped. Otherwise the cell's
        // editor is opened (if it is not already) and given the selection lPositionOffset
        // (a ControlPositionHelper value).
        public void SetEditPositionOffset(TreeTableViewNode node, int nColumnIndex, long lPositionOffset, bool bCancelEdit)
        {
            if (node == null || bCancelEdit)
            {
                EndEditInternal(true);
                return;
            }
            if (_editNode != node || _nEditColumn != nColumnIndex)
            {
                BeginEdit(node, nColumnIndex, '\0');
            }
            ITreeTableViewEditor2 editor2 = _editEditor as ITreeTableViewEditor2;
            if (_editNode == node && _editControl != null && editor2 != null)
            {
                editor2.SetPositionOffset(lPositionOffset, _editControl);
            }
        }

        // The selection inside the open editor of this cell; 0 when the cell is not edited.
        public long GetEditPositionOffset(TreeTableViewNode node, int nColumnIndex)
        {
            ITreeTableViewEditor2 editor2 = _editEditor as ITreeTableViewEditor2;
            if (node != null && _editNode == node && _nEditColumn == nColumnIndex && _editControl != null && editor2 != null)
            {
                return editor2.GetPositionOffset(_editControl);
            }
            return 0;
        }

        protected virtual void OnColumnClick(ColumnClickEventArgs e)
        {
            if (ColumnClick != null)
            {
                ColumnClick(this, e);
            }
        }

        internal void OnColumnWidthChanged()
        {
            Redraw();
            if (ColumnWidthChanged != null)
            {
                ColumnWidthChanged(this, EventArgs.Empty);
            }
        }

        internal void SetSelected(TreeTableViewNode node, bool bSelected)
        {
            if (node.View != this || node.Row < 0 || node.IsSelected == bSelected)
            {
                return;
            }
            if (bSelected && !MultiSelect)
            {
                DeselectAll();
            }
            node.IsSelected = bSelected;
            if (bSelected)
            {
                int i = 0;
                while (i < _selected.Count && _selected[i].Row < node.Row)
                {
                    i++;
                }
                _selected.Insert(i, node);
            }
            else
            {
                _selected.Remove(node);
            }
            Redraw();
        }

        internal void SetFocusedCell(TreeTableViewNode node, int nColumnIndex)
        {
            if (node.View != this || node.Row < 0)
            {
                return;
            }
            _focusedNode = node;
            _nFocusedColumn = nColumnIndex;
            Redraw();
        }

        internal bool IsDisplayed(TreeTableViewNode node)
        {
            Rectangle rows = RowsArea;
            int nShown = (rows.Height + RowHeight - 1) / RowHeight;
            return node.Row >= _nTopRow && node.Row < _nTopRow + nShown;
        }

        internal void EnsureRowVisible(int nRow)
        {
            if (nRow < 0)
            {
                return;
            }
            if (nRow < _nTopRow)
            {
                SetTopRow(nRow);
            }
            else if (nRow >= _nTopRow + FullRowCount)
            {
                SetTopRow(nRow - FullRowCount + 1);
            }
        }

        internal Rectangle GetCellBounds(TreeTableViewNode node, int nColumnIndex, CellBoundsPortion portion)
        {
            int nLeft = BorderWidth;
            for (int i = 0; i < nColumnIndex; i++)
            {
                nLeft += _columns[i].Width;
            }
            Rectangle bounds = new Rectangle(nLeft, RowsArea.Top + (node.Row - _nTopRow) * RowHeight, _columns[nColumnIndex].Width, RowHeight);
            if (portion != CellBoundsPortion.Entire)
            {
                bounds.Width -= 1;
                bounds.Height -= 1;
            }
            return bounds;
        }

        // Commits a running edit, then asks the column's editor for a control over the cell. The
        // edit is refused when the view is read-only or the column or node is not editable.
        internal void BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate)
        {
            EndEditInternal(false);
            if (!CanEdit(node, nColumnIndex))
            {
                return;
            }
            EnsureRowVisible(node.Row);
            ITreeTableViewEditor editor = _columns[nColumnIndex].ModelColumn.Editor;
            _editNode = node;
            _nEditColumn = nColumnIndex;
            _editEditor = editor;
            bool bEditComplete = false;
            Control control = editor.BeginEdit(node, nColumnIndex, cImmediate, ref bEditComplete);
            // The editor may have ended the edit itself (EndEdit) while it showed a dialog.
            if (bEditComplete || control == null || _editNode != node)
            {
                ClearEdit();
                if (bEditComplete && control != null)
                {
                    Commit(node, nColumnIndex, editor.AcceptEdit(node, control));
                }
                if (control != null)
                {
                    control.Dispose();
                }
                return;
            }
            _editControl = control;
            Controls.Add(control);
            control.BringToFront();
            control.Leave += OnEditControlLeave;
            HookEditKeys(control, true);
            if (control.CanSelect)
            {
                control.Focus();
            }
            else
            {
                control.SelectNextControl(null, true, true, true, false);
            }
        }

        internal void EndEdit(TreeTableViewNode node, int nColumnIndex, bool bCancel)
        {
            if (_editNode == node && _nEditColumn == nColumnIndex)
            {
                EndEditInternal(bCancel);
            }
        }

        private bool CanEdit(TreeTableViewNode node, int nColumnIndex)
        {
            if (ReadOnly || node == null || node.View != this || node.Row < 0 || nColumnIndex < 0 || nColumnIndex >= _columns.Count)
            {
                return false;
            }
            TreeTableModelColumn column = _columns[nColumnIndex].ModelColumn;
            return column.Editable && column.Editor != null && node.ModelNode.IsEditable(nColumnIndex);
        }

        private void EndEditInternal(bool bCancel)
        {
            if (_editNode == null)
            {
                return;
            }
            TreeTableViewNode node = _editNode;
            int nColumnIndex = _nEditColumn;
            Control control = _editControl;
            ITreeTableViewEditor editor = _editEditor;
            ClearEdit();
            if (control == null)
            {
                return;
            }
            object value = bCancel ? null : editor.AcceptEdit(node, control);
            bool bHadFocus = control.ContainsFocus;
            control.Leave -= OnEditControlLeave;
            HookEditKeys(control, false);
            Controls.Remove(control);
            // Disposed later: the edit may end from inside an event of the control itself.
            if (IsHandleCreated)
            {
                BeginInvoke(new MethodInvoker(control.Dispose));
            }
            else
            {
                control.Dispose();
            }
            if (bHadFocus && CanFocus)
            {
                Focus();
            }
            if (!bCancel && node.Row >= 0)
            {
                Commit(node, nColumnIndex, value);
            }
            Redraw();
        }

        private void ClearEdit()
        {
            _editNode = null;
            _editControl = null;
            _editEditor = null;
        }

        private void Commit(TreeTableViewNode node, int nColumnIndex, object value)
        {
            node.ModelNode.SetValue(nColumnIndex, value);
        }

        private void HookEditKeys(Control control, bool bHook)
        {
            if (bHook)
            {
                control.KeyDown += OnEditControlKeyDown;
            }
            else
            {
                control.KeyDown -= OnEditControlKeyDown;
            }
            foreach (Control child in control.Controls)
            {
                HookEditKeys(child, bHook);
            }
        }

        // Enter in the edit control (or a control inside it) commits, Escape drops the edit.
        private void OnEditControlKeyDown(object sender, KeyEventArgs e)
        {
            if (_editControl != null && (e.KeyData == Keys.Enter || e.KeyData == Keys.Escape))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                EndEditInternal(e.KeyData == Keys.Escape);
            }
        }

        private void OnEditControlLeave(object sender, EventArgs e)
        {
            if (sender == _editControl)
            {
                EndEditInternal(false);
            }
        }

        private void OnModelChanged(object sender, TreeTableModelEventArgs e)
        {
            Redraw();
        }

        private void OnModelStructureChanged(object sender, EventArgs e)
        {
            SyncWithModel();
        }

        // Rebuilds the columns and rows from the model. Rows of model nodes still there keep
        // their view node, and with it their selection and focus.
        private void SyncWithModel()
        {
            List<TreeTableModelColumn> modelColumns = _model != null ? _model.UnderlyingModel.Columns : new List<TreeTableModelColumn>();
            while (_columns.Count > modelColumns.Count)
            {
                _columns.RemoveAt(_columns.Count - 1);
            }
            while (_columns.Count < modelColumns.Count)
            {
                _columns.Add(new TreeTableViewColumn(this));
            }
            for (int i = 0; i < modelColumns.Count; i++)
            {
                _columns[i].ModelColumn = modelColumns[i];
            }
            Dictionary<ITreeTableNode, TreeTableViewNode> oldRows = new Dictionary<ITreeTableNode, TreeTableViewNode>(ReferenceComparer.Instance);
            foreach (TreeTableViewNode row in _rows)
            {
                oldRows[row.ModelNode] = row;
                row.Row = -1;
            }
            _rows.Clear();
            _selected.Clear();
            if (_model != null)
            {
                ITreeTableNode sentinel = _model.Sentinel;
                for (int i = 0; i < sentinel.ChildCount; i++)
                {
                    ITreeTableNode modelNode = sentinel.GetChild(i);
                    TreeTableViewNode node;
                    if (!oldRows.TryGetValue(modelNode, out node) || node.Row >= 0)
                    {
                        node = new TreeTableViewNode(this, modelNode);
                    }
                    node.Row = i;
                    _rows.Add(node);
                    if (node.IsSelected)
                    {
                        _selected.Add(node);
                    }
                }
            }
            foreach (TreeTableViewNode row in oldRows.Values)
            {
                if (row.Row < 0)
                {
                    row.IsSelected = false;
                }
            }
            if (_focusedNode != null && _focusedNode.Row < 0)
            {
                _focusedNode = null;
            }
            if (_editNode != null && (_editNode.Row < 0 || _nEditColumn >= _columns.Count))
            {
                EndEditInternal(true);
            }
            UpdateScrollBar();
            Redraw();
        }

        private void Redraw()
        {
            if (_nUpdateCount == 0)
            {
                Invalidate();
            }
        }

        private int BorderWidth
        {
            get { return _borderStyle == BorderStyle.FixedSingle ? 1 : _borderStyle == BorderStyle.Fixed3D ? 2 : 0; }
        }

        private int HeaderHeight
        {
            get { return _headerStyle == ColumnHeaderStyle.None ? 0 : Font.Height + 6; }
        }

        private int RowHeight
        {
            get { return Font.Height + 6; }
        }

        // Inside the border, left of the scroll bar, below the header.
        private Rectangle RowsArea
        {
            get
            {
                int nBorder = BorderWidth;
                int nWidth = ClientSize.Width - 2 * nBorder - (_scrollBar.Visible ? _scrollBar.Width : 0);
                return new Rectangle(nBorder, nBorder + HeaderHeight, Math.Max(0, nWidth), Math.Max(0, ClientSize.Height - 2 * nBorder - HeaderHeight));
            }
        }

        private int FullRowCount
        {
            get { return Math.Max(1, RowsArea.Height / RowHeight); }
        }

        private void UpdateScrollBar()
        {
            int nBorder = BorderWidth;
            int nFull = FullRowCount;
            _nTopRow = Math.Max(0, Math.Min(_nTopRow, _rows.Count - nFull));
            _bSettingScrollBar = true;
            _scrollBar.Bounds = new Rectangle(ClientSize.Width - nBorder - SystemInformation.VerticalScrollBarWidth, nBorder, SystemInformation.VerticalScrollBarWidth, Math.Max(0, ClientSize.Height - 2 * nBorder));
            _scrollBar.Minimum = 0;
            _scrollBar.Maximum = Math.Max(0, _rows.Count - 1);
            _scrollBar.LargeChange = nFull;
            _scrollBar.SmallChange = 1;
            _scrollBar.Value = Math.Min(_nTopRow, _scrollBar.Maximum);
            _scrollBar.Visible = _bScrollable && _rows.Count > nFull;
            _bSettingScrollBar = false;
        }

        private void SetTopRow(int nRow)
        {
            nRow = Math.Max(0, Math.Min(nRow, _rows.Count - FullRowCount));
            if (nRow == _nTopRow)
            {
                return;
            }
            EndEditInternal(false);
            _nTopRow = nRow;
            UpdateScrollBar();
            Redraw();
            if (Scroll != null)
            {
                Scroll(this, EventArgs.Empty);
            }
        }

        private void OnScrollBarValueChanged(object sender, EventArgs e)
        {
            if (!_bSettingScrollBar)
            {
                SetTopRow(_scrollBar.Value);
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            UpdateScrollBar();
            base.OnSizeChanged(e);
        }

        protected override void OnFontChanged(EventArgs e)
        {
            UpdateScrollBar();
            base.OnFontChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            Rectangle rows = RowsArea;
            int nTotalWidth = 0;
            foreach (TreeTableViewColumn column in _columns)
            {
                nTotalWidth += column.Width;
            }
            g.SetClip(rows);
            int nRow = _nTopRow;
            for (; nRow < _rows.Count && rows.Top + (nRow - _nTopRow) * RowHeight < rows.Bottom; nRow++)
            {
                DrawRow(g, _rows[nRow], rows, nTotalWidth);
            }
            if (_bGridLines)
            {
                int nBottom = rows.Top + (nRow - _nTopRow) * RowHeight;
                int nX = rows.Left;
                foreach (TreeTableViewColumn column in _columns)
                {
                    nX += column.Width;
                    g.DrawLine(SystemPens.ControlLight, nX - 1, rows.Top, nX - 1, nBottom - 1);
                }
            }
            g.ResetClip();
            DrawHeader(g, new Rectangle(rows.Left, BorderWidth, rows.Width, HeaderHeight));
            if (_borderStyle == BorderStyle.FixedSingle)
            {
                g.DrawRectangle(SystemPens.WindowFrame, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
            else if (_borderStyle == BorderStyle.Fixed3D)
            {
                ControlPaint.DrawBorder3D(g, ClientRectangle, Border3DStyle.Sunken);
            }
        }

        private void DrawRow(Graphics g, TreeTableViewNode node, Rectangle rows, int nTotalWidth)
        {
            int nTop = rows.Top + (node.Row - _nTopRow) * RowHeight;
            if (node.IsSelected)
            {
                using (Brush brush = new SolidBrush(SelectionColor))
                {
                    g.FillRectangle(brush, rows.Left, nTop, nTotalWidth, RowHeight);
                }
            }
            for (int i = 0; i < _columns.Count; i++)
            {
                ITreeTableViewRenderer renderer = _columns[i].ModelColumn.Renderer;
                Rectangle cell = Rectangle.Intersect(GetCellBounds(node, i, CellBoundsPortion.Entire), rows);
                if (renderer == null || cell.IsEmpty)
                {
                    continue;
                }
                GraphicsState state = g.Save();
                try
                {
                    g.SetClip(cell);
                    renderer.DrawCell(node, i, g);
                }
                catch (Exception ex)
                {
                    // A failing renderer leaves its cell empty; painting goes on.
                    Console.Error.WriteLine(ex);
                }
                finally
                {
                    g.Restore(state);
                }
            }
            if (_bGridLines)
            {
                g.DrawLine(SystemPens.ControlLight, rows.Left, nTop + RowHeight - 1, rows.Left + nTotalWidth - 1, nTop + RowHeight - 1);
            }
            if (node == _focusedNode && _nFocusedColumn >= 0 && _nFocusedColumn < _columns.Count)
            {
                using (Pen pen = new Pen(ForeColor))
                {
                    pen.DashStyle = DashStyle.Dot;
                    Rectangle focus = GetCellBounds(node, _nFocusedColumn, CellBoundsPortion.InnerCell);
                    g.DrawRectangle(pen, focus.X, focus.Y, focus.Width - 1, focus.Height - 1);
                }
            }
        }

        private void DrawHeader(Graphics g, Rectangle header)
        {
            if (header.Height == 0)
            {
                return;
            }
            g.SetClip(header);
            g.FillRectangle(SystemBrushes.Control, header);
            int nLeft = header.Left;
            foreach (TreeTableViewColumn column in _columns)
            {
                Rectangle bounds = new Rectangle(nLeft, header.Top, column.Width, header.Height);
                g.DrawLine(SystemPens.ControlDark, bounds.Right - 1, bounds.Top + 2, bounds.Right - 1, bounds.Bottom - 3);
                TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
                flags |= column.TextAlign == HorizontalAlignment.Right ? TextFormatFlags.Right : column.TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left;
                Rectangle text = new Rectangle(bounds.Left + 4, bounds.Top, Math.Max(0, bounds.Width - 8), bounds.Height);
                TextRenderer.DrawText(g, column.ModelColumn.Text, Font, text, SystemColors.ControlText, flags);
                nLeft += column.Width;
            }
            g.DrawLine(SystemPens.ControlDark, header.Left, header.Bottom - 1, header.Right - 1, header.Bottom - 1);
            g.ResetClip();
        }

        private bool IsInHeader(Point point)
        {
            return HeaderHeight > 0 && point.Y >= BorderWidth && point.Y < BorderWidth + HeaderHeight;
        }

        private int ColumnAt(int nX)
        {
            int nLeft = BorderWidth;
            for (int i = 0; i < _columns.Count; i++)
            {
                if (nX >= nLeft && nX < nLeft + _columns[i].Width)
                {
                    return i;
                }
                nLeft += _columns[i].Width;
            }
            return -1;
        }

        // The column whose right header edge is within 3 pixels of nX.
        private int ColumnEdgeAt(int nX)
        {
            int nRight = BorderWidth;
            for (int i = 0; i < _columns.Count; i++)
            {
                nRight += _columns[i].Width;
                if (Math.Abs(nX - nRight) <= 3)
                {
                    return i;
                }
            }
            return -1;
        }

        private TreeTableViewNode NodeAt(Point point)
        {
            Rectangle rows = RowsArea;
            if (!rows.Contains(point))
            {
                return null;
            }
            return GetNodeAtRow(_nTopRow + (point.Y - rows.Top) / RowHeight);
        }

        private void SelectOnly(TreeTableViewNode node)
        {
            DeselectAll();
            SetSelected(node, true);
        }

        private void SelectRange(int nRow1, int nRow2)
        {
            DeselectAll();
            for (int i = Math.Min(nRow1, nRow2); i <= Math.Max(nRow1, nRow2); i++)
            {
                SetSelected(_rows[i], true);
            }
        }

        // Left click selects the row (ctrl toggles it, shift selects from the last clicked row),
        // focuses the cell and begins a one-click edit; right click selects an unselected row.
        // A header click is raised as ColumnClick on mouse up, a header edge drag resizes.
        protected override void OnMouseDown(MouseEventArgs e)
        {
            EndEditInternal(false);
            if (CanFocus && !ContainsFocus)
            {
                Focus();
            }
            base.OnMouseDown(e);
            if (IsInHeader(e.Location))
            {
                if (e.Button == MouseButtons.Left)
                {
                    _nResizeColumn = ColumnEdgeAt(e.X);
                    if (_nResizeColumn >= 0)
                    {
                        _nResizeStartX = e.X;
                        _nResizeStartWidth = _columns[_nResizeColumn].Width;
                        Capture = true;
                    }
                    else
                    {
                        _nPressedColumn = ColumnAt(e.X);
                    }
                }
                return;
            }
            TreeTableViewNode node = NodeAt(e.Location);
            if (node == null)
            {
                return;
            }
            int nColumn = ColumnAt(e.X);
            if (nColumn < 0)
            {
                nColumn = _nFocusedColumn;
            }
            if (e.Button == MouseButtons.Right)
            {
                if (!node.IsSelected)
                {
                    SelectOnly(node);
                }
                SetFocusedCell(node, nColumn);
                return;
            }
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Keys modifiers = ModifierKeys;
            if ((modifiers & Keys.Shift) != 0 && MultiSelect && _anchorNode != null && _anchorNode.Row >= 0)
            {
                SelectRange(_anchorNode.Row, node.Row);
            }
            else if ((modifiers & Keys.Control) != 0 && MultiSelect)
            {
                SetSelected(node, !node.IsSelected);
                _anchorNode = node;
            }
            else
            {
                SelectOnly(node);
                _anchorNode = node;
            }
            SetFocusedCell(node, nColumn);
            if (e.Clicks == 1 && modifiers == Keys.None && CanEdit(node, nColumn) && _columns[nColumn].ModelColumn.Editor.OneClickEdit(node, nColumn))
            {
                BeginEdit(node, nColumn, '\0');
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            TreeTableViewNode node = NodeAt(e.Location);
            int nColumn = ColumnAt(e.X);
            if (OpenEditOnDblClk && e.Button == MouseButtons.Left && node != null && nColumn >= 0)
            {
                BeginEdit(node, nColumn, '\0');
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_nResizeColumn >= 0)
            {
                _columns[_nResizeColumn].Width = _nResizeStartWidth + e.X - _nResizeStartX;
                return;
            }
            Cursor = IsInHeader(e.Location) && ColumnEdgeAt(e.X) >= 0 ? Cursors.VSplit : Cursors.Default;
            string stToolTip = string.Empty;
            TreeTableViewNode node = NodeAt(e.Location);
            ITreeTableNode2 node2 = node != null ? node.ModelNode as ITreeTableNode2 : null;
            int nColumn = ColumnAt(e.X);
            if (node2 != null && nColumn >= 0)
            {
                stToolTip = node2.GetToolTipText(nColumn) ?? string.Empty;
            }
            if (stToolTip != _stToolTip)
            {
                _stToolTip = stToolTip;
                _toolTip.SetToolTip(this, stToolTip);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_nResizeColumn >= 0)
            {
                _nResizeColumn = -1;
                Capture = false;
            }
            else if (_nPressedColumn >= 0)
            {
                int nColumn = _nPressedColumn;
                _nPressedColumn = -1;
                if (_headerStyle == ColumnHeaderStyle.Clickable && IsInHeader(e.Location) && ColumnAt(e.X) == nColumn)
                {
                    OnColumnClick(new ColumnClickEventArgs(nColumn));
                }
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            SetTopRow(_nTopRow - e.Delta / 120 * 3);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.Home:
                case Keys.End:
                case Keys.PageUp:
                case Keys.PageDown:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        // F2 edits the focused cell; arrows, Home, End and the page keys move the focus, with
        // shift extending the selection and ctrl leaving it as it is.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled || _rows.Count == 0 || _columns.Count == 0)
            {
                return;
            }
            int nRow = _focusedNode != null ? _focusedNode.Row : -1;
            int nColumn = _nFocusedColumn;
            switch (e.KeyCode)
            {
                case Keys.F2:
                    if (_focusedNode != null)
                    {
                        BeginEdit(_focusedNode, nColumn, '\0');
                        e.Handled = true;
                    }
                    return;
                case Keys.Up: nRow--; break;
                case Keys.Down: nRow++; break;
                case Keys.PageUp: nRow -= FullRowCount; break;
                case Keys.PageDown: nRow += FullRowCount; break;
                case Keys.Home: nRow = 0; break;
                case Keys.End: nRow = _rows.Count - 1; break;
                case Keys.Left: nColumn--; break;
                case Keys.Right: nColumn++; break;
                default: return;
            }
            TreeTableViewNode node = _rows[Math.Max(0, Math.Min(nRow, _rows.Count - 1))];
            nColumn = Math.Max(0, Math.Min(nColumn, _columns.Count - 1));
            if (e.Shift && MultiSelect && _anchorNode != null && _anchorNode.Row >= 0)
            {
                SelectRange(_anchorNode.Row, node.Row);
            }
            else if (!e.Control)
            {
                SelectOnly(node);
                _anchorNode = node;
            }
            SetFocusedCell(node, nColumn);
            EnsureRowVisible(node.Row);
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!e.Handled && ImmediateEdit && _focusedNode != null && _editNode == null && !char.IsControl(e.KeyChar))
            {
                BeginEdit(_focusedNode, _nFocusedColumn, e.KeyChar);
                e.Handled = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        private sealed class ReferenceComparer : IEqualityComparer<ITreeTableNode>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(ITreeTableNode x, ITreeTableNode y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(ITreeTableNode node)
            {
                return RuntimeHelpers.GetHashCode(node);
            }
        }
    }
}

// Part of the stand-in of the environment's controls library: a row of a TreeTableView (one
// model node) and a column of the view.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public class TreeTableViewNode
    {
        private readonly TreeTableView _view;
        internal readonly ITreeTableNode ModelNode;
        internal int Row = -1;
        internal bool IsSelected;

        internal TreeTableViewNode(TreeTableView view, ITreeTableNode modelNode)
        {
            _view = view;
            ModelNode = modelNode;
        }

        public TreeTableView View { get { return _view; } }

        // The row of the node; -1 once its model node left the model.
        public int Index { get { return Row; } }

        // The model node's values of every column, read when asked.
        public ReadOnlyCollection<object> CellValues
        {
            get
            {
                object[] values = new object[_view.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = ModelNode.GetValue(i);
                }
                return Array.AsReadOnly(values);
            }
        }

        public bool Selected
        {
            get { return IsSelected; }
            set { _view.SetSelected(this, value); }
        }

        // True while the row is (at least partly) inside the visible area.
        public bool Displayed { get { return _view.IsDisplayed(this); } }

        public TreeTableViewNode NextVisibleNode { get { return Row < 0 ? null : _view.GetNodeAtRow(Row + 1); } }

        // Makes this cell the focused cell of the view.
        public void Focus(int nColumnIndex)
        {
            _view.SetFocusedCell(this, nColumnIndex);
        }

        public void EnsureVisible(int nColumnIndex)
        {
            _view.EnsureRowVisible(Row);
        }

        // In client coordinates of the view.
        public Rectangle GetBounds(int nColumnIndex, CellBoundsPortion portion)
        {
            return _view.GetCellBounds(this, nColumnIndex, portion);
        }

        public void BeginEdit(int nColumnIndex)
        {
            _view.BeginEdit(this, nColumnIndex, '\0');
        }

        // Ends an edit of this cell: with bCancel the control is dropped, otherwise its value is
        // written to the model node.
        public void EndEdit(int nColumnIndex, bool bCancel)
        {
            _view.EndEdit(this, nColumnIndex, bCancel);
        }
    }

    public class TreeTableViewColumn
    {
        private readonly TreeTableView _view;
        private int _nWidth = 100;
        internal TreeTableModelColumn ModelColumn;

        internal TreeTableViewColumn(TreeTableView view)
        {
            _view = view;
        }

        public HorizontalAlignment TextAlign { get { return ModelColumn.TextAlign; } }

        // Setting a new width raises the view's ColumnWidthChanged.
        public int Width
        {
            get { return _nWidth; }
            set
            {
                value = Math.Max(0, value);
                if (value != _nWidth)
                {
                    _nWidth = value;
                    _view.OnColumnWidthChanged();
                }
            }
        }
    }
}

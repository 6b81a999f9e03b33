// Part of the stand-in of the environment's controls library: the cell renderer and editor
// interfaces of a TreeTableView, its cell areas, and the small data types around them.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public interface ITreeTableViewRenderer
    {
        void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g);
        Rectangle GetEditableArea(TreeTableViewNode node, int nColumnIndex, Graphics g);
        int GetPreferredWidth(TreeTableViewNode node, int nColumnIndex, Graphics g);
        string GetStringRepresentation(TreeTableViewNode node, int nColumnIndex);
    }

    public interface ITreeTableViewEditor
    {
        // Returns the in-place control the view hosts over the cell, or null when the editor did
        // its work itself. With bEditComplete set, the view takes the value at once.
        Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate, ref bool bEditComplete);

        // The value the view writes back to the model node through SetValue.
        object AcceptEdit(TreeTableViewNode node, Control control);

        // True when a single click on the cell begins the edit.
        bool OneClickEdit(TreeTableViewNode node, int nColumnIndex);
    }

    public interface ITreeTableViewEditor2 : ITreeTableViewEditor
    {
        // Positions are ControlPositionHelper values (selection start and length).
        void SetPositionOffset(long lPositionOffset, Control control);
        long GetPositionOffset(Control control);
    }

    // Areas of a cell for TreeTableViewNode.GetBounds. Entire is the whole cell with its grid
    // lines; every other portion is the cell inside the grid lines (the rows are flat, so there
    // is no indent or tree glyph to leave out).
    public enum CellBoundsPortion
    {
        Entire,
        InnerCell,
        Content,
        CellText,
        Editable
    }

    public class NodeIndexCellData
    {
        public NodeIndexCellData(TreeTableViewNode node, int nColumnIndex)
        {
            Node = node;
            ColumnIndex = nColumnIndex;
        }

        public TreeTableViewNode Node { get; private set; }
        public int ColumnIndex { get; private set; }
    }

    public class TreeTableViewEventArgs : EventArgs
    {
    }
}

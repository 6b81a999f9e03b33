// Part of the stand-in of the environment's controls library: the in-place text box cell editor.
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public class TextBoxTreeTableViewEditor : ITreeTableViewEditor2
    {
        private static readonly ITreeTableViewEditor s_textBox = new TextBoxTreeTableViewEditor();

        public static ITreeTableViewEditor TextBox { get { return s_textBox; } }

        // A text box over the cell holding the cell's text, all selected; a typed character
        // (cImmediate) replaces the text instead.
        public virtual Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate, ref bool bEditComplete)
        {
            TreeTableView view = node.View;
            TextBox textBox = new TextBox();
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Font = view.Font;
            textBox.BackColor = view.BackColor;
            textBox.ForeColor = view.ForeColor;
            textBox.TextAlign = view.Columns[nColumnIndex].TextAlign;
            textBox.Bounds = node.GetBounds(nColumnIndex, CellBoundsPortion.Editable);
            if (cImmediate != '\0')
            {
                textBox.Text = cImmediate.ToString();
                textBox.Select(textBox.Text.Length, 0);
            }
            else
            {
                object value = node.CellValues[nColumnIndex];
                textBox.Text = value == null ? string.Empty : value.ToString();
                textBox.SelectAll();
            }
            return textBox;
        }

        public virtual object AcceptEdit(TreeTableViewNode node, Control control)
        {
            TextBox textBox = control as TextBox;
            return textBox != null ? textBox.Text : null;
        }

        public bool OneClickEdit(TreeTableViewNode node, int nColumnIndex)
        {
            return false;
        }

        public void SetPositionOffset(long lPositionOffset, Control control)
        {
            int nStart;
            int nLength;
            ControlPositionHelper.SplitPosition(lPositionOffset, out nStart, out nLength);
            TextBox textBox = (TextBox)control;
            textBox.Focus();
            textBox.Select(nStart, nLength);
        }

        public long GetPositionOffset(Control control)
        {
            TextBox textBox = (TextBox)control;
            return ControlPositionHelper.CombinePosition(textBox.SelectionStart, textBox.SelectionLength);
        }
    }
}

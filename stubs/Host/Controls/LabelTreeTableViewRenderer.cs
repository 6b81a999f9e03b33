// Part of the stand-in of the environment's controls library: the plain text cell renderer.
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.Controls.Controls
{
    public class LabelTreeTableViewRenderer : ITreeTableViewRenderer
    {
        private static readonly ITreeTableViewRenderer s_normalString = new LabelTreeTableViewRenderer(false);
        private readonly bool _bAntiAlias;

        public LabelTreeTableViewRenderer(bool bAntiAlias)
        {
            _bAntiAlias = bAntiAlias;
        }

        public static ITreeTableViewRenderer NormalString { get { return s_normalString; } }

        public virtual void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            string stText = GetStringRepresentation(node, nColumnIndex);
            if (string.IsNullOrEmpty(stText))
            {
                return;
            }
            TreeTableView view = node.View;
            Rectangle bounds = node.GetBounds(nColumnIndex, CellBoundsPortion.CellText);
            bounds.X += 2;
            bounds.Width -= 2;
            TextRenderingHint hint = g.TextRenderingHint;
            if (_bAntiAlias)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAlias;
            }
            using (StringFormat format = CreateFormat(view.Columns[nColumnIndex].TextAlign))
            using (Brush brush = new SolidBrush(view.ForeColor))
            {
                g.DrawString(stText, view.Font, brush, bounds, format);
            }
            g.TextRenderingHint = hint;
        }

        public virtual Rectangle GetEditableArea(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            return node.GetBounds(nColumnIndex, CellBoundsPortion.InnerCell);
        }

        // Text width plus the 2 pixels left of the text and 2 of border.
        public virtual int GetPreferredWidth(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            string stText = GetStringRepresentation(node, nColumnIndex);
            if (stText == null)
            {
                return 0;
            }
            using (StringFormat format = CreateFormat(HorizontalAlignment.Left))
            {
                return (int)g.MeasureString(stText, node.View.Font, -1, format).Width + 1 + 4;
            }
        }

        public virtual string GetStringRepresentation(TreeTableViewNode node, int nColumnIndex)
        {
            object value = node.CellValues[nColumnIndex];
            return value == null ? null : value.ToString();
        }

        private static StringFormat CreateFormat(HorizontalAlignment alignment)
        {
            StringFormat format = new StringFormat(StringFormat.GenericTypographic);
            format.Alignment = alignment == HorizontalAlignment.Right ? StringAlignment.Far : alignment == HorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Near;
            format.LineAlignment = StringAlignment.Center;
            format.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            format.Trimming = StringTrimming.EllipsisCharacter;
            format.HotkeyPrefix = HotkeyPrefix.None;
            return format;
        }
    }
}

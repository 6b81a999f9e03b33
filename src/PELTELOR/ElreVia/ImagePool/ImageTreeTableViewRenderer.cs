/*
 * Draws image cell values as thumbnails scaled to the row height with their aspect ratio kept,
 * through a shared instance exposed by the static Image property. Cells report an empty editable
 * area. Only string values get a preferred width, measured with a format built on each call; image
 * cells report 0.
 */
using PELTELOR.ElreVia.Controls.Controls;
using System;
using System.Windows.Forms;
using System.Drawing;

using System.Diagnostics.CodeAnalysis;

namespace PELTELOR.ElreVia.ImagePool
{
    public class ImageTreeTableViewRenderer : ITreeTableViewRenderer
    {
        private static ITreeTableViewRenderer s_image = new ImageTreeTableViewRenderer();

        #region ITreeTableViewRenderer Members

        public void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }

            if (node.View == null)
            {
                throw new ArgumentException("The node is not associated with a view.");
            }

            // Values that are not images draw nothing.
            Image image = node.CellValues[nColumnIndex] as Image;
            if (image != null)
            {
			    Rectangle r = node.GetBounds(nColumnIndex, CellBoundsPortion.InnerCell);
				//width of image according to r.Height
				int nWidth = (image.Width * r.Height) / image.Height;
				try
				{
				    // The thumbnail width follows the aspect ratio: a 64x32 image in a
				    // 16-pixel-high cell gives 64 * 16 / 32 = 32. Integer division yields 0 when
				    // the height exceeds the width times the row height; the catch below handles
				    // that case.
				    using (Image thumbNail = image.GetThumbnailImage(nWidth, r.Height, null, IntPtr.Zero))
				        g.DrawImage(thumbNail, r.X, r.Y, thumbNail.Width, thumbNail.Height);
				}
				catch(Exception)
				{
					// A zero width (an image far taller than wide for the row height) falls back to the
					// image's own width when it fits the cell, then draws unscaled in width.
					if(nWidth == 0)
					{
						if(image.Width < r.Width)
						{
							nWidth = image.Width;
						}
					}
					try
					{
						// The fallback draws the whole image scaled to nWidth by the cell height.
						// A failure here is swallowed and leaves the cell blank.
						g.DrawImage(image, r.X, r.Y, nWidth, r.Height);
					}
					catch(Exception)
					{
					}
                }
            }
        }

        public string GetStringRepresentation(TreeTableViewNode node, int nColumnIndex)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }     
            // Returns null for values that are not strings, such as images.
            return node.CellValues[nColumnIndex] as string;
        }

        public static ITreeTableViewRenderer Image
        {
            get
            {
                return s_image;
            }
        }
        #endregion

        #region ITreeTableViewRenderer Members
        public Rectangle GetEditableArea(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {            
            // An empty rectangle means no part of the cell is editable.
            return Rectangle.Empty;
        }
        #endregion

        #region ITreeTableViewRenderer Members
        public virtual int GetPreferredWidth(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }

            TreeTableView view = node.View;
            if (view == null)
            {
                throw new ArgumentException("The node is not associated with a view.");
            }

            string stText = node.CellValues[nColumnIndex] as string;
            int nWidth = 0;

            if (stText != null)
            {
                StringFormat stringFormat = new StringFormat(StringFormat.GenericTypographic);
                stringFormat.Alignment = StringAlignment.Near;
                stringFormat.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                stringFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
                stringFormat.LineAlignment = StringAlignment.Center;
                stringFormat.Trimming = StringTrimming.EllipsisCharacter;

                // Adds 1 to cover the truncated fraction and 2 for the border, as in the file
                // renderer.
                nWidth = (int)g.MeasureString(stText, view.Font, -1, stringFormat).Width + 1;

                // Border width
                nWidth += 2;
            }
            return nWidth;
        }
        #endregion
    }
}

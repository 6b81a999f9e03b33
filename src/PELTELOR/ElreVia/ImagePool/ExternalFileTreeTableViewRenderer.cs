/*
 * Renders tree-table cells whose values identify external files. DrawCell resolves the cell text
 * through ImagePoolUtilities.GetFileReferenceById, using the project handle and object GUID fixed
 * at construction, and draws the reference's relative path. Unresolved or non-image entries are
 * drawn in red. GetPreferredWidth resolves the text the same way, so a resolvable ID is measured
 * as its relative path and anything else as the raw cell text. Three StringFormat objects are
 * built once in the constructor, shared by every draw and measurement, and chosen per column
 * alignment by GetStringFormat. Constructor flags switch trimming to path ellipses or replace the
 * drawn text with a link-type label.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;

using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;


namespace PELTELOR.ElreVia.ImagePool
{
    public class ExternalFileTreeTableViewRenderer : ITreeTableViewRenderer
    {
        /// <summary>
        /// Project handle and object GUID passed to every file-reference lookup and to the object
        /// manager checks in DrawCell.
        /// </summary>
        protected int _nOwningProjectHandle;
		protected Guid _owningObjectGuid;
        /// <summary>
        /// Read only in the constructor: it picks EllipsisPath over EllipsisCharacter trimming for
        /// all three formats.
        /// </summary>
        private bool _bPathEllipses;
        /// <summary>
        /// When set, DrawCell replaces the path with a label for the kind of link, or with empty
        /// text for an unresolved value.
        /// </summary>
        private bool _bShowOnlyLinkType;
        /// <summary>
        /// Created once and reused for every cell; the three differ only in horizontal alignment.
        /// </summary>
        protected StringFormat _leftFormat;
        protected StringFormat _centerFormat;
        protected StringFormat _rightFormat;

        public ExternalFileTreeTableViewRenderer(bool bPathEllipses, int nOwningProjectHandle, Guid owningObjectGuid, bool bShowOnlyLinkType)
        {
            _nOwningProjectHandle = nOwningProjectHandle;
            _owningObjectGuid = owningObjectGuid;
            _bPathEllipses = bPathEllipses;
            _bShowOnlyLinkType = bShowOnlyLinkType;

            // Each format starts from GenericTypographic, disables wrapping and '&' hotkey
            // handling, and centres text vertically. Trailing spaces count in measurement, so
            // padded text measures as drawn. Overflowing text is trimmed with an ellipsis.
            _leftFormat = new StringFormat(StringFormat.GenericTypographic);
            _leftFormat.Alignment = StringAlignment.Near;
            _leftFormat.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            _leftFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
            _leftFormat.LineAlignment = StringAlignment.Center;
            _leftFormat.Trimming = _bPathEllipses ? StringTrimming.EllipsisPath : StringTrimming.EllipsisCharacter;

            _centerFormat = new StringFormat(StringFormat.GenericTypographic);
            _centerFormat.Alignment = StringAlignment.Center;
            _centerFormat.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            _centerFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
            _centerFormat.LineAlignment = StringAlignment.Center;
            _centerFormat.Trimming = _bPathEllipses ? StringTrimming.EllipsisPath : StringTrimming.EllipsisCharacter;

            _rightFormat = new StringFormat(StringFormat.GenericTypographic);
            _rightFormat.Alignment = StringAlignment.Far;
            _rightFormat.FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            _rightFormat.HotkeyPrefix = System.Drawing.Text.HotkeyPrefix.None;
            _rightFormat.LineAlignment = StringAlignment.Center;
            _rightFormat.Trimming = _bPathEllipses ? StringTrimming.EllipsisPath : StringTrimming.EllipsisCharacter;
        }

        #region ITreeTableViewRenderer Members

        /// <summary>
        /// Throws for a null node, a null graphics object or a node without a view. Draws nothing
        /// when the cell value has no string conversion, because ConvertToString then returns null.
        /// </summary>
        public virtual void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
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

            
            String stText = ConvertToString(node.CellValues[nColumnIndex]);           
            if (stText != null)
            {
                bool bInRepository = false;
                IFileReference fileRef = ImagePoolUtilities.GetFileReferenceById(stText, _nOwningProjectHandle, _owningObjectGuid);
                if (fileRef != null)
                {
                    // A resolvable ID is shown as its relative path; an unresolved value is drawn
                    // in red, as its path part or, without a bar, as-is.
                    stText = fileRef.RelativePath;
                    // Only resolved values reach the path and extension check below; all others
                    // stay red.
                    bInRepository = true;
                }
                else if (stText.IndexOf('|') >= 0)
                {
                    //Show relative Path (ImagePool or File Link)
                    stText = stText.Split(new Char[] {'|'})[1];
                }

                // Get text format
                StringFormat stringFormat = GetStringFormat(view, nColumnIndex);

                // Get bounds
                Rectangle bounds = node.GetBounds(nColumnIndex, CellBoundsPortion.InnerCell);
                // Insets the text 2 pixels from the cell's left edge and shrinks the width so the
                // right edge stays in place.
                bounds.X += 2;
                bounds.Width -= 2;

                Color textColor = view.ForeColor;
                if (bInRepository == false)
                {
                    textColor = Color.Red;
                }
                else
                {
                    // A resolved reference still turns red when no path is obtained or the path
                    // lacks an image extension. Any exception in this block is swallowed and
                    // leaves the view's fore colour.
                    try
                    {
                        string stPath = string.Empty;
                        // Embedded files show only their file name. For "img\logo.png" the last
                        // backslash is at index 3, which leaves "logo.png"; that name is also the
                        // path tested for an extension. A backslash at index 0 is not stripped.
                        if (fileRef.Embedded)
                        {
                            int nLastBackslash = stText.LastIndexOf('\\');
                            if(nLastBackslash > 0) {
                                stText = stText.Substring(nLastBackslash + 1);
                            }
                            stPath = stText;
                        }
                        else if(fileRef is IFileReference2) 
                        {
                            // Uses the IFileReference2 overload when the reference supports it,
                            // otherwise the one-argument GetAbsolutePath.
                            stPath = ((IFileReference2)fileRef).GetAbsolutePath(true,true);
                        }
                        else
                        {
                            stPath = fileRef.GetAbsolutePath(true);
                        }

                        if (String.IsNullOrEmpty(stPath) || (!ImagePoolUtilities.HasImageExtension(stPath)))
                        {
                            textColor = Color.Red;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }


                // In link-type mode, a frozen embedded file shows Link_Embed, a non-frozen
                // embedded file Link_Embed_Link and an external file Link_Link. An unresolved
                // value shows empty text.
                if (_bShowOnlyLinkType)
                {
                    if (null != fileRef)
                    {
                        if (fileRef.Embedded)
                        {
                            if (fileRef.Frozen)
                            {
                                stText = Strings.Link_Embed;
                            }
                            else
                            {
                                stText = Strings.Link_Embed_Link;
                            }
                        }
                        else
                        {
                            stText = Strings.Link_Link;
                        }
                    }
                    else
                    {
                        stText = String.Empty;
                    }
                }

                //Color column in library object
                if (APEnvironment.ObjectMgr.ExistsObject(_nOwningProjectHandle, _owningObjectGuid))
                {
                    IMetaObjectStub imos = APEnvironment.ObjectMgr.GetMetaObjectStub(_nOwningProjectHandle, _owningObjectGuid);

                    // Inside a library, the link type column is drawn bold red unless the link is a
                    // frozen embed, except for the object named "__VisualizationStyle".
                    if (imos != null 
                        && ImagePoolUtilities.IsInLibrary(_nOwningProjectHandle) 
                        && nColumnIndex == ImagePoolNode.COLUMNINDEX_LINK_TYPE 
                        && !String.Equals(stText, Strings.Link_Embed)
                        && imos.Name != "__VisualizationStyle")
                    {
                        using (Brush brush = new SolidBrush(Color.Red))
                        {
                            using (Font f = new Font(view.Font, FontStyle.Bold))
                            {
                                g.DrawString(stText, f, brush, bounds, stringFormat);
                                // Returning here skips the normal draw below, so bold red is the
                                // only text drawn. The using blocks still dispose the brush and
                                // font.
                                return;
                            }
                        }
                    }
                }
   
                // Draw text
                using (Brush brush = new SolidBrush(textColor))
                {
                    g.DrawString(stText, view.Font, brush, bounds, stringFormat);
                }
            }
        }

        /// <summary>
        /// Editing may use the whole inner cell, without the 2-pixel inset DrawCell applies to
        /// text.
        /// </summary>
        public virtual Rectangle GetEditableArea(TreeTableViewNode node, int nColumnIndex, Graphics g)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            return node.GetBounds(nColumnIndex, CellBoundsPortion.InnerCell);
        }

        /// <summary>
        /// The width is the measured text truncated to int, plus 1, plus 2 for the border; a
        /// 57.4-pixel string gives 57 + 1 + 2 = 60. Returns 0 when the value has no string form.
        /// </summary>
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
            
            String stText = ConvertToString(node.CellValues[nColumnIndex]);
            int nWidth = 0;

            if (stText != null)
            {
                // Unlike DrawCell, this neither splits at '|' nor substitutes link-type labels, so
                // those cells are measured on the raw text.
                IFileReference fileRef = ImagePoolUtilities.GetFileReferenceById(stText,_nOwningProjectHandle, _owningObjectGuid);
                if (fileRef != null)
                {
                    stText = fileRef.RelativePath;
                }

                // Get text format
                StringFormat stringFormat = GetStringFormat(view, nColumnIndex);

                nWidth = (int)g.MeasureString(stText, view.Font, -1, stringFormat).Width + 1;

                // Border width
                nWidth += 2;
            }

            return nWidth;
        }

        /// <summary>
        /// Returns the converted cell value itself, not the resolved path that DrawCell shows.
        /// </summary>
        public virtual string GetStringRepresentation(TreeTableViewNode node, int nColumnIndex)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }
           
            return ConvertToString(node.CellValues[nColumnIndex]);
        }

        /// <summary>
        /// Uses the value's TypeDescriptor converter. A null value, or a converter that cannot
        /// produce a string, yields null, which callers treat as nothing to draw.
        /// </summary>
        protected virtual String ConvertToString(object value)
        {
            if (value != null)
            {
                TypeConverter converter = TypeDescriptor.GetConverter(value);
                if ((converter != null) && converter.CanConvertTo(typeof(String)))
                {
                    return converter.ConvertToString(value);
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the column's TextAlign to one of the shared formats; any other alignment falls back
        /// to left. The returned instance is shared, so changing it affects every cell.
        /// </summary>
        protected virtual StringFormat GetStringFormat(TreeTableView view, int nColumnIndex)
        {
            if (view == null)
            {
                throw new ArgumentNullException("view");
            }

            switch (view.Columns[nColumnIndex].TextAlign)
            {
                case HorizontalAlignment.Left:
                    return _leftFormat;
                case HorizontalAlignment.Center:
                    return _centerFormat;
                case HorizontalAlignment.Right:
                    return _rightFormat;
            }

            return _leftFormat;
        }
        #endregion
    }
}

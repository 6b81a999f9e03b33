/*
 * Edits and draws tree-table cells that hold an image pool item ID. The editor puts the ID in a
 * text box and, on accept, checks the typed ID against the image pools; when none holds it, it
 * looks for a global image pool that can take it and adds the ID there, and returns the typed text
 * as the new cell value. The renderer resolves the cell's string ID through a searcher it creates
 * on first use. It draws the item's image as a square at the left, then the text cut to fit, and
 * for an unresolved ID a gray message with a problem icon at the right. Both types read project,
 * object and flag fields set by Initialize, so Initialize must run before editing or the first
 * draw.
 */
namespace PELTELOR.ElreVia.AlarmConfigurationEditors
{
	using System;
	using System.Windows.Forms;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Text;
	using PELTELOR.ElreVia.Core;
	using PELTELOR.ElreVia.Core.Components;
	using PELTELOR.ElreVia.Core.Objects;

	using PELTELOR.ElreVia.Controls;
	using PELTELOR.ElreVia.Controls.Controls;
	using PELTELOR.ElreVia.ImagePool;

	#region ImagePoolItemTreeTableViewEditor

	sealed class ImagePoolItemTreeTableViewEditor : TextBoxTreeTableViewEditor, IImagePoolItemTreeTableViewEditor
    {
		private static readonly Guid IMAGE_POOL_SEARCHER = new Guid( "{9FA073FA-1519-4c3e-9695-624712FC4C88}" );
		private static readonly Guid GUID_GLOBALIMAGEPOOLSEARCHER = new Guid("{EEC06958-B52A-493D-AE6B-46BDE39BA11C}");
		/// <summary>
		/// Search context passed unchanged to each searcher's Initialize; set only by Initialize.
		/// </summary>
		int _iSearchingProject;
		Guid _gdSearchingObject;
		bool _bApplicationGuid;

		/// <summary>
		/// Replaces the base editor's text with the item's ID when the cell holds an
		/// IImagePoolItem; any other value keeps whatever text the base editor put in.
		/// </summary>
		public override Control BeginEdit(TreeTableViewNode node, int nColumnIndex, char cImmediate, ref bool bEditComplete)
		{
			Control control = base.BeginEdit( node, nColumnIndex, cImmediate, ref bEditComplete );
			object value = node.CellValues[nColumnIndex];
			if (control is TextBox && value is IImagePoolItem)
			{
				TextBox textBox = (TextBox)control;
				IImagePoolItem imagePoolItem = (IImagePoolItem)value;
				textBox.Text = imagePoolItem.ID;
			}

			return control;
		}

        /// <summary>
        /// Returns the typed text as the cell value even when no pool holds the ID; a non-TextBox
        /// control yields null, and an empty box yields the empty string with no search.
        /// </summary>
        public override object AcceptEdit(TreeTableViewNode node, Control control)
        {
			string value = null;
			if (control is TextBox)
			{
				TextBox textBox = (TextBox)control;
                value = textBox.Text;
			}

			if (!string.IsNullOrEmpty(value))
			{
                // Search in imagepool objects
				IImagePoolSearcher poolSearcher = (IImagePoolSearcher)ComponentManager.Singleton.CreateInstance(IMAGE_POOL_SEARCHER);
				poolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
                // A null result means no image pool reachable from the search context holds this
                // ID, so the global pool is tried next.
                if(poolSearcher.SearchForImagePool(value) == null)
                {
					IGlobalImagePoolSearcher globalPoolSearcher = (IGlobalImagePoolSearcher)ComponentManager.Singleton.CreateInstance(GUID_GLOBALIMAGEPOOLSEARCHER);
					globalPoolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
                    bool bInLibrary;
                    string stLibMan;
					// The out values for library membership and manager are read here but not used
					// further.
					IMetaObjectStub globalImagePoolObjectStub = globalPoolSearcher.SearchForImagePool(value, out bInLibrary, out stLibMan);
                    if (globalImagePoolObjectStub != null)
                    {
						IMetaObject globalPool = null;
                        try
                        {
							// Opens the global pool for writing; a failure is passed to
							// ExceptionDuringEditing subscribers, or dropped if there are none,
							// and the pool is then left unchanged.
							globalPool = APEnvironment.ObjectMgr.GetObjectToModify(_iSearchingProject, globalImagePoolObjectStub.ObjectGuid);
                        }
                        catch (Exception ex)
                        {
                            if(ExceptionDuringEditing != null)
                            {
								ExceptionDuringEditing(ex);
                            }
                        }


                        if(globalPool != null)
                        {
                            // SetObject sits in finally so the object opened for modification is
                            // handed back even when AddImagePoolItem throws; that exception still
                            // reaches the caller.
                            try
                            {
								((IGlobalImagePoolObject)globalPool.Object).AddImagePoolItem(value);
                            }
                            finally
                            {
                                APEnvironment.ObjectMgr.SetObject(globalPool);
                            }
                        }
                    }
                }
			}

			return value;
		}

			#region IImagePoolItemTreeTableViewEditor Members

        /// <summary>
        /// Stores the context for the next AcceptEdit; each AcceptEdit creates fresh searchers, so
        /// a later call here takes effect at once.
        /// </summary>
        public void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
			_iSearchingProject = iSearchingProject;
			_gdSearchingObject = gdSearchingObject;
			_bApplicationGuid = bApplicationGuid;
        }

        public event ImagePoolItemTreeTableViewEditorExceptionHandler ExceptionDuringEditing;

			#endregion
    }

	#endregion

	#region ImagePoolItemTreeTableViewRenderer

	/// <summary>
	/// Draws a string item ID as image plus text, and reports a minimum column width.
	/// </summary>
	sealed class ImagePoolItemTreeTableViewRenderer : LabelTreeTableViewRenderer, IImagePoolItemTreeTableViewRenderer
	{
		private static readonly Guid IMAGE_POOL_SEARCHER = new Guid("{9FA073FA-1519-4c3e-9695-624712FC4C88}");
		private static readonly Bitmap PROBLEM_BITMAP = APEnvironment.Engine.ResourceManager.GetBitmap(typeof(ImagePoolItemTreeTableViewRenderer),
			"PELTELOR.ElreVia.ImagePool.Resources.Problem.png");
		/// <summary>
		/// Space kept free on the right of the text for the problem icon when an ID is not found.
		/// </summary>
		private static readonly int PROBLEM_BITMAP_WIDTH = PROBLEM_BITMAP.Size.Width;

		int _iSearchingProject;
		Guid _gdSearchingObject;
		bool _bApplicationGuid;
		int _iMinimumWidth;
		IImagePoolSearcher _imagePoolSearcher;

		public ImagePoolItemTreeTableViewRenderer() : base(false) { }

		/// <summary>
		/// Raises the base width to MinimumWidth, so a base width of 40 with a minimum of 80 gives
		/// 80.
		/// </summary>
		public override int GetPreferredWidth(TreeTableViewNode node, int nColumnIndex, System.Drawing.Graphics g)
		{
			int iWidth = base.GetPreferredWidth(node, nColumnIndex, g);
			if (iWidth < _iMinimumWidth) return _iMinimumWidth;
			return iWidth;
		}

		/// <summary>
		/// Draws nothing for a null or empty ID, so such cells show no text and no icon.
		/// </summary>
		public override void DrawCell(TreeTableViewNode node, int nColumnIndex, System.Drawing.Graphics g)
		{
            if (node == null || g == null) return;
			TreeTableView view = node.View;
            if (view == null) return;
		    string stId = node.CellValues[nColumnIndex] as string;

			IImagePoolItem imagePoolItem = null;
			bool bNotFound = false;
			string stText = stId;

            if(!string.IsNullOrEmpty(stId))
            {
                IImagePoolObject pool = ImagePoolSearcher.SearchForImagePool(stId);

                if(pool == null)
                {
					bNotFound = true;
                }
                else
                {
					// Only the part after the last dot names the item in the pool: "Pumps.Motor"
					// looks up "Motor", and an ID with no dot is used whole.
					string[] segments = stId.Split('.');
					imagePoolItem = pool.GetImagePoolItemFromID(segments[segments.Length - 1]);
					bNotFound = (null == imagePoolItem);
                }

				// Text width budget starts at the full cell width and is reduced for the problem
				// icon and the image, e.g. width 200, height 16, not found, with image: 200 minus
				// icon width minus 16.
				Rectangle rect = node.GetBounds(nColumnIndex, CellBoundsPortion.Entire);
				int iWidth = rect.Width;
				SolidBrush solidBrush = null;
                if (bNotFound)
                {
					stText = string.Format(Strings.ImageIDNotFound, stId);
					solidBrush = new SolidBrush(Color.DarkGray);                    
					iWidth -= PROBLEM_BITMAP_WIDTH;
                }
                else
                {
					solidBrush = new SolidBrush(view.ForeColor);
                }
                
                Image image = null;
				Size imageSize = Size.Empty;
                if(imagePoolItem != null)
                {
                    IImagePoolItem3 imagePoolItem3 = imagePoolItem as IImagePoolItem3;
                    // An item exposing ImageInfo without an access error uses that image;
                    // otherwise the older Image property is used, loaded from the pool on demand
                    // and kept on the item for later draws.
                    if(imagePoolItem3 != null && imagePoolItem3.ImageInfo.ImageAccessException == null)
                    {
                        image = imagePoolItem3.ImageInfo.Image;
                    }
                    else
                    {
                        if(imagePoolItem.Image == null)
                        {
                            pool = ImagePoolSearcher.SearchForImagePool(imagePoolItem.ID);

                            if(pool != null)
                            {
								string[] segments = imagePoolItem.ID.Split('.');
								imagePoolItem.Image = pool.GetImageFromID(segments[segments.Length - 1]);
                            }
                        }

                        image = imagePoolItem.Image;
                    }
                }
                
                if (image != null)
                {
					// The image is scaled to a square the height of the row, and the text starts
					// just after it.
					imageSize = new Size(rect.Height, rect.Height);
					g.DrawImage( image, rect.Left, rect.Top, rect.Height, rect.Height);
					iWidth -= imageSize.Width;
				}

				stText = GetTruncatedText(stText, iWidth, view.Font);
				g.DrawString(stText, view.Font, solidBrush, rect.Left + imageSize.Width, rect.Top);
				// The brush is created per draw, so it is disposed here after its single use.
				solidBrush.Dispose();

                if(bNotFound)
                {
					// Icon sits 2 pixels in from the right edge and 1 pixel down, in the space
					// removed from the text width above.
					g.DrawImage(PROBLEM_BITMAP, rect.Left + rect.Width - PROBLEM_BITMAP_WIDTH - 2, rect.Top + 1,
						PROBLEM_BITMAP.Size.Width, PROBLEM_BITMAP.Size.Height);
                }
		    }
		}

		#region IImagePoolItemTreeTableViewRenderer Members

		public int MinimumWidth
		{
			get
			{
				return _iMinimumWidth;
			}
			set
			{
				_iMinimumWidth = value;
			}
		}

        public void Initialize(int iSearchingProject, Guid gdSearchingObject, bool bApplicationGuid)
        {
			_iSearchingProject = iSearchingProject;
			_gdSearchingObject = gdSearchingObject;
			_bApplicationGuid = bApplicationGuid;
        }

		#endregion

	    /// <summary>
	    /// Created once with the context current at first access; Initialize calls after that do
	    /// not change the cached searcher.
	    /// </summary>
	    private IImagePoolSearcher ImagePoolSearcher
        {
	        get
	        {
                if(_imagePoolSearcher == null)
                {
					_imagePoolSearcher = (IImagePoolSearcher)ComponentManager.Singleton.CreateInstance(IMAGE_POOL_SEARCHER);
					_imagePoolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
                }

                return _imagePoolSearcher;
	        }
        }

		/// <summary>
		/// Shortens text that is wider than iColWidth by dropping characters from its end and
		/// appending "...", measuring again after each removal.
		/// </summary>
		private string GetTruncatedText(string stText, int iColWidth, Font font)
		{
			int iTextWidth = TextRenderer.MeasureText(stText, font).Width;
            if(iTextWidth > iColWidth)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(stText).Append("...");
                // Removes the character just before "...", e.g. "Motor" gives "Moto...", then
                // "Mot...", until it fits; if nothing fits, the loop ends with only "..." left.
                for(int i = stText.Length - 1; iTextWidth > iColWidth && i >= 0 ; i--)
                {
                    sb.Remove(i, 1);
                    stText = sb.ToString();
					iTextWidth = TextRenderer.MeasureText(stText, font).Width;
                }
            }

            return stText;
		}
    }

	#endregion
}

using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PELTELOR.ElreVia.Controls.Controls;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Tuple/List renderer on a treetableview like ImagePoolItemCollectionEditorView, Implementation of <see cref="IImagePoolItemTreeTableViewRenderer"/>
	/// </summary>
	[TypeGuid("{6513193D-388D-4581-8DAC-35AE89FDDDE9}")]
	internal sealed class ImagePoolItemTreeTableViewRenderer : LabelTreeTableViewRenderer, IImagePoolItemTreeTableViewRenderer
	{
		#region - Beginn - STATIC VARIABLES

		/// <summary>
		/// Problem bitmap
		/// </summary>
		private static readonly Bitmap PROBLEM_BITMAP;

		/// <summary>
		/// Width of problem bitmap
		/// </summary>
		private static readonly int PROBLEM_BITMAP_WIDTH;

		#endregion - End - STATIC VARIABLES
		#region - Beginn - STATIC Constructor

		/// <summary>
		/// Static constructor
		/// </summary>
		static ImagePoolItemTreeTableViewRenderer()
		{
            // Loaded once per type; if the resource were missing, reading Size would make the type
            // initializer fail for every use of the renderer.
            PROBLEM_BITMAP = APEnvironment.Engine.ResourceManager.GetBitmap(typeof(ImagePoolItemTreeTableViewRenderer), "PELTELOR.ElreVia.ImagePool.Resources.Problem.png");
			PROBLEM_BITMAP_WIDTH = PROBLEM_BITMAP.Size.Width;
		}

		#endregion - End - STATIC Constructor

		#region - Beginn - CONSTRUCTORS

		/// <summary>
		/// Initializes a new instance of the <see cref="ImagePoolItemTreeTableViewRenderer" /> class.
		/// Disallows specifying the use of anti-aliased text
		/// </summary>
		public ImagePoolItemTreeTableViewRenderer() : base(false)
		{
		}

		#endregion - End - CONSTRUCTORS

		#region - Beginn - METHODS

		/// <summary>
		/// Calculates the preferred width of a cell
		/// </summary>
		/// <param name="node"></param>
		/// <param name="nColumnIndex"></param>
		/// <param name="g"></param>
		/// <returns>preferred width of cell</returns>
		public override int GetPreferredWidth(TreeTableViewNode node, int nColumnIndex, Graphics g)
		{
			// Only raises narrow cells to MinimumWidth; wider content keeps its own width.
			int preferredWidth = base.GetPreferredWidth(node, nColumnIndex, g);
			if (preferredWidth < _iMinimumWidth)
				return _iMinimumWidth;
			return preferredWidth;
		}

		/// <summary>
		/// Draws a cell
		/// </summary>
		/// <param name="node"></param>
		/// <param name="nColumnIndex"></param>
		/// <param name="g"></param>
		public override void DrawCell(TreeTableViewNode node, int nColumnIndex, Graphics g)
		{
			if ((node != null) && (g != null))
			{
				TreeTableView pView = node.View;

				if (pView != null)
				{
					//value to present
					String stID = node.CellValues[nColumnIndex]  as String;
					
					//is this image pool reference invalid
					bool bIsInvalid = false;
					
					//text to present
					String stText = stID;
					
					//search for image pool item
					IImagePoolItem item = null;
					if (!String.IsNullOrEmpty(stID))
					{
						// An ID with no matching collection is invalid; otherwise only the part
						// after the last '.' names the item, e.g. "Pool.Icon" looks up "Icon".
						IImagePoolObject pool = ImagePoolSearcher.SearchForImagePool(stID);
						if (pool == null)
						{
							bIsInvalid = true;
						} else
						{
							string[] result = stID.Split('.');
							item = pool.GetImagePoolItemFromID(result[result.Length - 1]);
							bIsInvalid = (item == null);
						}
						//one cell drawing size
						Rectangle fullBounds = node.GetBounds(nColumnIndex, CellBoundsPortion.Content);
						
						//keep free space for drawing of label, image for image pool item and potentially problem image
						int iAvailableSpaceForText = fullBounds.Width;
						
						//brush for drawing the text
						SolidBrush brush = null;
						// Invalid IDs are shown with the ImageIDNotFound text in gray, and the
						// marker's width is reserved at the right edge.
						if (bIsInvalid)
						{
							stText = String.Format(Strings.ImageIDNotFound, stID);
							brush = new SolidBrush(Color.DarkGray);
							iAvailableSpaceForText -= PROBLEM_BITMAP_WIDTH;
						} else
						{
							brush = new SolidBrush(pView.ForeColor);
						}
						
						//Determine image if available
						Image image = null;
						Size imageSize = Size.Empty;
						if (item != null)
						{
							IImagePoolItem3 item3 = item as IImagePoolItem3;
							// The cached ImageInfo is preferred; if it reports an access error, or
							// the item lacks IImagePoolItem3, the image is fetched from the
							// collection and stored on the item so later draws reuse it.
							if (item3 != null && item3.ImageInfo.ImageAccessException == null)
							{
								image = item3.ImageInfo.Image;
							} else
							{
								if (item.Image == null)
								{
									pool = ImagePoolSearcher.SearchForImagePool(item.ID);
									if (pool != null)
									{
										string[] result = (item.ID).Split('.');
										item.Image = pool.GetImageFromID(result[result.Length-1]);
									}
								}
								image = item.Image;
							}
						}
						
						if (image != null)
						{
							// The preview is a square as tall as the cell, e.g. 18x18 in an
							// 18-pixel row, and the text starts after it.
							imageSize = new Size(fullBounds.Height, fullBounds.Height);
							g.DrawImage(image, fullBounds.Left, fullBounds.Top, fullBounds.Height, fullBounds.Height);
							iAvailableSpaceForText -= imageSize.Width;
						}
						
						// Truncate text if to long
						stText = GetTruncatedText(stText, iAvailableSpaceForText, pView.Font);
						
						//draw text
						g.DrawString(stText, pView.Font, brush, fullBounds.Left + imageSize.Width, fullBounds.Top);
						brush.Dispose();
						
						if (bIsInvalid)
						{
							// The marker is drawn at natural size, 2 pixels in from the right edge
							// and 1 below the top.
							g.DrawImage(PROBLEM_BITMAP, fullBounds.Left + fullBounds.Width - PROBLEM_BITMAP_WIDTH - 2, fullBounds.Top + 1, PROBLEM_BITMAP.Size.Width, PROBLEM_BITMAP.Size.Height);
						}
					}
				}
			}
		}
		#endregion - End - METHODS

		#region - Beginn - PROPERTIES
		//The minimum cell width in pixel; default = 0
		public int MinimumWidth
		{
			get { return _iMinimumWidth; }
			set { _iMinimumWidth = value; }
		}
		#endregion - End - PROPERTIES
		#region - Beginn - VARIABLES

		#region - Beginn - standard variables

		/// <summary>
		/// project handle of image pool searcher
		/// </summary>
		private int _iSearchingProject;

		/// <summary>
		/// guid of image pool searcher
		/// </summary>
		private Guid _gdSearchingObject;

		/// <summary>
		/// is image pool searcher an application image pool searcher?
		/// </summary>
		private Boolean _bApplicationGuid;

		/// <summary>
		/// The minimum cell width in pixel; default = 0
		/// </summary>
		private int _iMinimumWidth = 0;

		/// <summary>
		/// image pool searcher
		/// </summary>
		private IImagePoolSearcher _imagePoolSearcher;

		#endregion - End - standard variables
		#endregion - End - VARIABLES
		
		#region INTERFACEMETHODEN

		/// <summary>
		/// Initialize
		/// </summary>
		/// <param name="iSearchingProject">project handle</param>
		/// <param name="gdSearchingObject">start object guid</param>
		/// <param name="bApplicationGuid">is start object the application object?</param>
		public void Initialize(int iSearchingProject, Guid gdSearchingObject, Boolean bApplicationGuid)
		{
			_iSearchingProject = iSearchingProject;
			_gdSearchingObject = gdSearchingObject;
			_bApplicationGuid = bApplicationGuid;
		}

		#endregion

		#region private members

		/// <summary>
		/// Created on first use with the context current at that time; a later Initialize call does
		/// not reach an existing searcher.
		/// </summary>
		private IImagePoolSearcher ImagePoolSearcher
		{
			get
			{
				if (_imagePoolSearcher == null)
				{
					_imagePoolSearcher = APEnvironment.CreateImagePoolSearcher();
					_imagePoolSearcher.Initialize(_iSearchingProject, _gdSearchingObject, _bApplicationGuid);
				}
				
				return _imagePoolSearcher;
			}
		}

		/// <summary>
		/// Returns a truncated version of the given string if it does not fit into a given space in pixel<br></br>
		/// while using a given font.
		/// </summary>
		/// <returns></returns>
		private String GetTruncatedText(String stText, int iColWidth, Font font)
		{
			// If the text fits it is returned unchanged, without an ellipsis.
			int iTextWidth = TextRenderer.MeasureText(stText, font).Width;
			if (iTextWidth > iColWidth)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append(stText).Append("...");

				// Removes characters from the end before the appended "..." until the measured
				// width fits; if even "..." is too wide, the loop ends at i < 0 and returns just
				// "...".
				for (int i = stText.Length - 1; (iTextWidth > iColWidth && i >= 0); i--)
				{
					//remove character
					sb.Remove(i, 1);

					//measure string
					stText = sb.ToString();
					iTextWidth = TextRenderer.MeasureText(stText, font).Width;
				}
			}
			return stText;
		}

		#endregion
	}
}

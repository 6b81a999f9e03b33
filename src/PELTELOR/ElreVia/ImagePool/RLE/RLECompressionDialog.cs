/*
 * A dialog that lets the user pick an image, previews it beside an RLE-compressed copy built in
 * memory, and on Apply writes the RLE bitmap to disk. Setting FilePath works out the paired
 * original and RLE paths. CreateAndLoadImagesMemory then fills both preview boxes and their size
 * and dimension labels, and it runs again whenever the dithering box changes. Both Apply and
 * Cancel store the dithering choice back in OptionHelper. OwnPictureBox draws the previews with
 * nearest-neighbour interpolation, so scaled pixels stay sharp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PELTELOR.ElreVia.ImagePool.RLE
{
	public class RLECompressionDialog : Form
	{
		#region Variables
		private string								_stFilePath				= String.Empty;
		private string								_stOriginalFilePath		= String.Empty;
		private string								_stRLEFilePath			= String.Empty;
		private string								_stImageFilter			= String.Empty;
		/// <summary>
		/// Passed unchanged to RLECompression for both the preview and the written file, and stays
		/// null unless the property is set.
		/// </summary>
		private IEnumerable<UInt32>					_optExplicitlySupportedColors;

		#endregion

		#region Designer generated code

		private System.ComponentModel.IContainer components;
		private GroupBox _divider;
		private Button _btCancel;
		private Button _btApply;
		private Button _btSelectImage;
		private SplitContainer splitContainer1;
		private GroupBox _gbOriginalImage;
		private Label label1;
		private Label label2;
		private Label _lbDimensionOriginal;
		private Label _lbSizeOriginal;
		private GroupBox _gbRLEImage;
		private CheckBox _cbDithering;
		private Label label3;
		private Label label4;
		private Label _lbDimensionRLE;
		private Label _lbSizeRLE;
		private OpenFileDialog _openFileDialog;
		private OwnPictureBox _pbOriginalImage;
		private OwnPictureBox _pbRLEImage;
		#endregion

		#region constructor/destructor

		public RLECompressionDialog()
		{
			InitializeComponent();

			_openFileDialog.Filter			= Strings.ImagePoolFileFilter;
			_lbSizeOriginal.Text			= "";
			_lbDimensionOriginal.Text		= "";
			_lbSizeRLE.Text					= "";
			_lbDimensionRLE.Text			= "";
			// If this changes the box, CheckedChanged already runs a preview here; with no paths
			// set yet, the empty catch blocks swallow the failure and nothing loads.
			_cbDithering.Checked			= OptionHelper.ImageDithering;
		}

		#endregion

		#region Properties

		public IEnumerable<UInt32> OptionalExplicitlySupportedColors
		{
			get {return _optExplicitlySupportedColors;}
			set {_optExplicitlySupportedColors = value;}
		}

		public string FilePath
		{
			// Only an existing file yields derived paths; otherwise both derived paths are
			// cleared, while FilePath itself keeps the given value.
			set 
			{
				_stFilePath	= value;
				if (new FileInfo(_stFilePath).Exists)
				{
					string stTemp = _stFilePath.ToLowerInvariant();
					if (stTemp.EndsWith("rle.bmp"))
					{
						// Cuts the "RLE" before ".bmp": "C:\img\logoRLE.bmp" has Length-7 at the
						// "R", so three characters go and the original becomes "C:\img\logo.bmp".
						stTemp				= _stFilePath.Remove(stTemp.Length-7, 3);
						_stRLEFilePath		= _stFilePath;
						_stOriginalFilePath = stTemp;
					}
					else
					{
						_stOriginalFilePath = _stFilePath;
						// This drops the extension, whatever its length. For example, "logo.png"
						// becomes "logo" and then "logoRLE.bmp".
						stTemp				= _stFilePath.Remove(_stFilePath.Length-Path.GetExtension(_stFilePath).Length);
						_stRLEFilePath		= stTemp + "RLE.bmp";
					}
				}
				else
				{
					_stOriginalFilePath = "";
					_stRLEFilePath = "";
				}
			}
			get {return _stFilePath;}
		}

		public string OriginalFilePath
		{
			set {_stOriginalFilePath = value;}
			get	{return _stOriginalFilePath;}
		}

		public string RLEFilePath
		{
			set {_stRLEFilePath = value;}
			get	{return _stRLEFilePath;}
		}

		public string ImageFilter
		{
			set {_stImageFilter = value;}
			get {return _stImageFilter;}
		}

		#endregion

		#region PublicMethods

		/// <summary>
		/// The two try blocks are independent, and any exception is swallowed, which leaves the
		/// labels as they were. A fresh compression runs only if the original image loaded;
		/// otherwise an RLE file already on disk is shown.
		/// </summary>
		public void CreateAndLoadImagesMemory()
		{
			bool		bNoExceptionInFirstPart = false;

			//image original
			try
			{
				FileInfo	originalFile = new FileInfo(_stOriginalFilePath);
				if (originalFile.Exists)
				{
					_pbOriginalImage.Image			= Image.FromFile(_stOriginalFilePath);
					string	stDimension				= String.Empty;

					if (_pbOriginalImage.Image != null)
					{
						// Size.ToString gives "{Width=16, Height=16}"; the two Remove calls strip
						// the braces, which leaves "Width=16, Height=16".
						stDimension 		= _pbOriginalImage.Image.Size.ToString();
						stDimension 		= stDimension.Remove(0,1);
						stDimension			= stDimension.Remove(stDimension.Length-1, 1);

						_lbSizeOriginal.Text				= originalFile.Length.ToString() + " Bytes";
						_lbDimensionOriginal.Text			= stDimension;
						bNoExceptionInFirstPart				= true;
					}
				}
				else
				{
					_lbSizeOriginal.Text		= "";
					_lbDimensionOriginal.Text	= "";
				}
			}
			catch (Exception) {}

			//image RLE
			try
			{
				long	lFileSize	= 0;
				if (bNoExceptionInFirstPart)
				{
					MemoryStream mstreamRLE	= new MemoryStream();

					RLECompression rleCompress =  new RLECompression(_stOriginalFilePath, 
																	 _cbDithering.Checked, 
																	 _optExplicitlySupportedColors, 
																	 mstreamRLE);
					// The returned value is what the label later shows as the byte count; the RLE
					// data itself is in mstreamRLE.
					lFileSize				= rleCompress.CreateRLEBitmapFile();
					// The preview is a copy, as an image from a stream needs the stream for its whole life.
					using (Image imageRLE = Image.FromStream(mstreamRLE))
					{
						_pbRLEImage.Image	= new Bitmap(imageRLE);
					}
					mstreamRLE.Close();
				}
				else		//bNoExceptionInFirstPart == false
				{
					FileInfo	rleFile		= new FileInfo(_stRLEFilePath);
					if (rleFile.Exists)
					{
						_pbRLEImage.Image	= Image.FromFile(_stRLEFilePath);
						lFileSize			= rleFile.Length;
					}
				}

				// A zero size clears the labels, even if an older preview image is still in the
				// box.
				if (_pbRLEImage.Image != null && lFileSize > 0)
				{
					string	stDimension 	= _pbRLEImage.Image.Size.ToString();
					stDimension 			= stDimension.Remove(0,1);
					stDimension				= stDimension.Remove(stDimension.Length-1, 1);

					_lbSizeRLE.Text			= lFileSize.ToString() + " Bytes";
					_lbDimensionRLE.Text	= stDimension;
				}
				else
				{
					_lbSizeRLE.Text			= "";
					_lbDimensionRLE.Text	= "";
				}

			}
			catch (Exception) {}
		}

		/// <summary>
		/// Writes the RLE file through the constructor that takes no stream. When an original file
		/// is there but the RLE file cannot be made, the error is shown and the dialog is cancelled.
		/// </summary>
		public void CreateRLEImageToFile()
		{
			//image RLE
			try
			{
				RLECompression rleCompress =  new RLECompression(_stOriginalFilePath, 
																 _cbDithering.Checked, 
																 _optExplicitlySupportedColors);
				rleCompress.CreateRLEBitmapFile();
			}
			catch (Exception ex)
			{
				if (File.Exists(_stOriginalFilePath))
				{
					APEnvironment.Engine.MessageService.Error(ex.Message);
					// Overrides the OK result that the Apply button sets, so the caller sees the
					// dialog as cancelled.
					DialogResult = DialogResult.Cancel;
				}
			}
			
		}


		#endregion

		#region EventHandler

		/// <summary>
		/// The picker starts at the current path and uses ImageFilter if one is set. A chosen
		/// "logoRLE.bmp" becomes "logo.bmp" before it is assigned, so FilePath always names the
		/// original.
		/// </summary>
		private void _btSelectImage_Click(object sender, EventArgs e)
		{
			try
			{
				_openFileDialog.FileName		= FilePath;
				if (!String.IsNullOrEmpty(_stImageFilter))
				{
					_openFileDialog.Filter		= _stImageFilter;
				}

				if (_openFileDialog.ShowDialog(this) == DialogResult.OK)
				{
					string stTemp = _openFileDialog.FileName.ToLowerInvariant();
					if (stTemp.EndsWith("rle.bmp"))
					{
						stTemp		= _openFileDialog.FileName.Remove(stTemp.Length-7, 3);
						FilePath	= stTemp;
					}
					else
					{
						FilePath	= _openFileDialog.FileName;
					}
					CreateAndLoadImagesMemory();
				}
			}
			catch
			{
				_openFileDialog.FileName = String.Empty; // if OpenFileDialog stores a reference to something the user 
														// navigated away from 
														// (network,control panel etc) an error is thrown, which I seek to avoid. 
				if (_openFileDialog.ShowDialog(this) == DialogResult.OK)
				{
					// In this retry path the name is assigned as chosen, without the RLE stripping
					// and without a preview refresh.
					FilePath					= _openFileDialog.FileName;
				}
			}
		}

		/// <summary>
		/// The button's DialogResult closes the dialog with OK once this returns, unless
		/// CreateRLEImageToFile has set Cancel.
		/// </summary>
		private void _btApply_Click(object sender, EventArgs e)
		{
			OptionHelper.ImageDithering	= _cbDithering.Checked;
			CreateRLEImageToFile();
		}

		private void _btCancel_Click(object sender, EventArgs e)
		{
			OptionHelper.ImageDithering	= _cbDithering.Checked;
		}

		/// <summary>
		/// Rebuilds the in-memory preview so it follows the dithering setting.
		/// </summary>
		private void _cbDithering_CheckedChanged(object sender, EventArgs e)
		{
			CreateAndLoadImagesMemory();
		}

		#endregion

		#region Overrides

		protected override void Dispose( bool disposing )
		{
			if( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RLECompressionDialog));
            this._divider = new System.Windows.Forms.GroupBox();
            this._btCancel = new System.Windows.Forms.Button();
            this._btApply = new System.Windows.Forms.Button();
            this._btSelectImage = new System.Windows.Forms.Button();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this._gbOriginalImage = new System.Windows.Forms.GroupBox();
            this._pbOriginalImage = new PELTELOR.ElreVia.ImagePool.RLE.OwnPictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this._lbDimensionOriginal = new System.Windows.Forms.Label();
            this._lbSizeOriginal = new System.Windows.Forms.Label();
            this._gbRLEImage = new System.Windows.Forms.GroupBox();
            this._pbRLEImage = new PELTELOR.ElreVia.ImagePool.RLE.OwnPictureBox();
            this._cbDithering = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this._lbDimensionRLE = new System.Windows.Forms.Label();
            this._lbSizeRLE = new System.Windows.Forms.Label();
            this._openFileDialog = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this._gbOriginalImage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbOriginalImage)).BeginInit();
            this._gbRLEImage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbRLEImage)).BeginInit();
            this.SuspendLayout();
            // 
            // _divider
            // 
            resources.ApplyResources(this._divider, "_divider");
            this._divider.Name = "_divider";
            this._divider.TabStop = false;
            // 
            // _btCancel
            // 
            resources.ApplyResources(this._btCancel, "_btCancel");
            this._btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btCancel.Name = "_btCancel";
            this._btCancel.Click += new System.EventHandler(this._btCancel_Click);
            // 
            // _btApply
            // 
            resources.ApplyResources(this._btApply, "_btApply");
            this._btApply.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btApply.Name = "_btApply";
            this._btApply.Click += new System.EventHandler(this._btApply_Click);
            // 
            // _btSelectImage
            // 
            resources.ApplyResources(this._btSelectImage, "_btSelectImage");
            this._btSelectImage.Name = "_btSelectImage";
            this._btSelectImage.Click += new System.EventHandler(this._btSelectImage_Click);
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this._gbOriginalImage);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this._gbRLEImage);
            // 
            // _gbOriginalImage
            // 
            this._gbOriginalImage.Controls.Add(this._pbOriginalImage);
            this._gbOriginalImage.Controls.Add(this.label1);
            this._gbOriginalImage.Controls.Add(this.label2);
            this._gbOriginalImage.Controls.Add(this._lbDimensionOriginal);
            this._gbOriginalImage.Controls.Add(this._lbSizeOriginal);
            resources.ApplyResources(this._gbOriginalImage, "_gbOriginalImage");
            this._gbOriginalImage.Name = "_gbOriginalImage";
            this._gbOriginalImage.TabStop = false;
            // 
            // _pbOriginalImage
            // 
            resources.ApplyResources(this._pbOriginalImage, "_pbOriginalImage");
            this._pbOriginalImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._pbOriginalImage.Name = "_pbOriginalImage";
            this._pbOriginalImage.TabStop = false;
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // _lbDimensionOriginal
            // 
            resources.ApplyResources(this._lbDimensionOriginal, "_lbDimensionOriginal");
            this._lbDimensionOriginal.Name = "_lbDimensionOriginal";
            // 
            // _lbSizeOriginal
            // 
            resources.ApplyResources(this._lbSizeOriginal, "_lbSizeOriginal");
            this._lbSizeOriginal.Name = "_lbSizeOriginal";
            // 
            // _gbRLEImage
            // 
            this._gbRLEImage.Controls.Add(this._pbRLEImage);
            this._gbRLEImage.Controls.Add(this._cbDithering);
            this._gbRLEImage.Controls.Add(this.label3);
            this._gbRLEImage.Controls.Add(this.label4);
            this._gbRLEImage.Controls.Add(this._lbDimensionRLE);
            this._gbRLEImage.Controls.Add(this._lbSizeRLE);
            resources.ApplyResources(this._gbRLEImage, "_gbRLEImage");
            this._gbRLEImage.Name = "_gbRLEImage";
            this._gbRLEImage.TabStop = false;
            // 
            // _pbRLEImage
            // 
            resources.ApplyResources(this._pbRLEImage, "_pbRLEImage");
            this._pbRLEImage.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this._pbRLEImage.Name = "_pbRLEImage";
            this._pbRLEImage.TabStop = false;
            // 
            // _cbDithering
            // 
            resources.ApplyResources(this._cbDithering, "_cbDithering");
            this._cbDithering.Name = "_cbDithering";
            this._cbDithering.UseVisualStyleBackColor = true;
            this._cbDithering.CheckedChanged += new System.EventHandler(this._cbDithering_CheckedChanged);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // _lbDimensionRLE
            // 
            resources.ApplyResources(this._lbDimensionRLE, "_lbDimensionRLE");
            this._lbDimensionRLE.Name = "_lbDimensionRLE";
            // 
            // _lbSizeRLE
            // 
            resources.ApplyResources(this._lbSizeRLE, "_lbSizeRLE");
            this._lbSizeRLE.Name = "_lbSizeRLE";
            // 
            // RLECompressionDialog
            // 
            this.AcceptButton = this._btApply;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._btCancel;
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this._btSelectImage);
            this.Controls.Add(this._divider);
            this.Controls.Add(this._btCancel);
            this.Controls.Add(this._btApply);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RLECompressionDialog";
            this.ShowInTaskbar = false;
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this._gbOriginalImage.ResumeLayout(false);
            this._gbOriginalImage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbOriginalImage)).EndInit();
            this._gbRLEImage.ResumeLayout(false);
            this._gbRLEImage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._pbRLEImage)).EndInit();
            this.ResumeLayout(false);

		}

		#endregion
	}

	/// <summary>
	/// With no image, nothing is painted, and neither base painting nor Paint handlers run. The
	/// saved smoothing and interpolation modes are put back afterwards.
	/// </summary>
	public class OwnPictureBox : PictureBox
	{
		protected override void OnPaint(PaintEventArgs pe)
		{
			if (Image == null)	return;

			SmoothingMode	smoothMode	= pe.Graphics.SmoothingMode;
			InterpolationMode intMode = pe.Graphics.InterpolationMode;

			pe.Graphics.InterpolationMode	= InterpolationMode.NearestNeighbor;
			pe.Graphics.SmoothingMode		= SmoothingMode.None;

			base.OnPaint(pe);

			pe.Graphics.SmoothingMode		= smoothMode;
			pe.Graphics.InterpolationMode	= intMode;
		}
	}
}

/*
 * A modal Windows Forms dialog that collects a file path, an object name and how the file is
 * referenced (link, link and embed, or embed), plus a reload choice for linked and embedded files.
 * Its public properties read from and write to the radio buttons and text boxes. Typing or
 * browsing a path fills the name box with the file name and calls UpdateControlStates. That method
 * enables the reload group only for link and embed, and the properties button only for a non-blank
 * path. Validate and the properties button both check access by opening the path through
 * AuthFile.OpenRead.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.ComponentModel;
using PELTELOR.ElreVia.Core.OnlineHelp;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
	[AssociatedOnlineHelpTopic("elrevia.chm::/_cds_obj_image_pool.htm")]
	[AssociatedOnlineHelpTopic("core.frame.overview.chm::/image_pool.htm")]
	public class ExternalFileDialog : Form
	{
		private OpenFileDialog _openFileDialog;
		private Button _cancelButton;
		private Button _okButton;
		private GroupBox _modeGroupBox;
		private RadioButton _linkAndEmbedRadioButton;
		private RadioButton _embedRadioButton;
		private RadioButton _linkRadioButton;
		private Button _propertiesButton;
		private Button _browseFilePathButton;
		private TextBox _filePathTextBox;
		private Label _filePathLabel;
		private TextBox _nameTextBox;
		private Label _nameLabel;
		private GroupBox _updateGroupBox;
		private RadioButton _noReloadRadioButton;
		private RadioButton _promptReloadRadioButton;
		private RadioButton _autoReloadRadioButton;
		private GroupBox _divider;
		/// <summary>
		///  Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Browse filter used only when non-empty; otherwise the filter set in the constructor
		/// stays in place.
		/// </summary>
		private string _stImageFilter;
		private bool _bShowOnlyLinkType;
		private ErrorProvider _errorProvider;
		private bool _bEnableOnlyEmbedRadioButton;

		public ExternalFileDialog()
		{
			InitializeComponent();

			// Default filter, which OnBrowseFilePathButtonClick replaces whenever ImageFilter is
			// non-empty.
			_openFileDialog.Filter = Strings.ImagePoolFileFilter;
		}

		public string ImageFilter
		{
			get { return _stImageFilter;}
			set { _stImageFilter = value;}
		}

		public Control ObjectNameControl
		{
			get { return _nameTextBox; }
		}

		public string FilePath
		{
			get { return _filePathTextBox.Text; }
			set { _filePathTextBox.Text = value; }
		}

		public bool ShowOnlyLinkType
		{
			get { return _bShowOnlyLinkType; }
			set 
			{ 
				// Setting true disables path editing and browsing; setting false afterwards does
				// not re-enable them.
				_bShowOnlyLinkType = value; 
				if (_bShowOnlyLinkType)
				{
					_filePathTextBox.Enabled	= false;
					_browseFilePathButton.Enabled	= false;
				}
			}
		}

		public bool IsInLibrary
		{
			get { return _bEnableOnlyEmbedRadioButton; }
			set 
			{ 
				// Both link options are disabled, and a link option that is already checked gets
				// an error mark. Only checking the embed button clears that mark.
				_bEnableOnlyEmbedRadioButton = value;
				_linkRadioButton.Enabled = !value;
				_linkAndEmbedRadioButton.Enabled = !value;
				if (value)
				{
					if (_linkAndEmbedRadioButton.Checked)
						_errorProvider.SetError(_linkAndEmbedRadioButton, Strings.ImageLinkInLibrary_ErrorProviderText);
					else if (_linkRadioButton.Checked)
						_errorProvider.SetError(_linkRadioButton, Strings.ImageLinkInLibrary_ErrorProviderText);
				}
			}
		}
		
		public ReferenceMode ReferenceMode
		{
			get
			{
				// Buttons are tested in a fixed order; if none is checked, debug builds assert and
				// Link is returned.
				if(_linkRadioButton.Checked)
					return ReferenceMode.Link;
				else if(_linkAndEmbedRadioButton.Checked)
					return ReferenceMode.LinkAndEmbed;
				else if(_embedRadioButton.Checked)
					return ReferenceMode.Embed;
				
				Debug.Fail("Unknown ReferenceMode.");
				return ReferenceMode.Link;
			}
			set
			{
				// All three are cleared first, and any value outside the enum's three cases
				// selects Link.
				_embedRadioButton.Checked = false;
				_linkRadioButton.Checked = false;
				_linkAndEmbedRadioButton.Checked = false;

				switch(value)
				{
					case ReferenceMode.Link:
						_linkRadioButton.Checked = true;
						break;
					case ReferenceMode.LinkAndEmbed:
						_linkAndEmbedRadioButton.Checked = true;
						break;
					case  ReferenceMode.Embed:
						_embedRadioButton.Checked = true;
						break;
					default:
						_linkRadioButton.Checked = true;
						break;
				}
			}
		}

		public bool Embedded
		{
			// True for both LinkAndEmbed and Embed.
			get { return this.ReferenceMode != ReferenceMode.Link; }
			set
			{
				// Setting false does nothing; setting true selects LinkAndEmbed.
				if(value)
					_linkAndEmbedRadioButton.Checked = value;
			}
		}

		public bool Frozen
		{
			get
			{
				return this.ReferenceMode == ReferenceMode.Embed;
			}
			set
			{
				// Setting false leaves the current selection unchanged.
				if(value)
					_embedRadioButton.Checked = true;
			}
		}

		public PELTELOR.ElreVia.Core.External.AutoUpdateMode AutoUpdateMode
		{
			get
			{
				// The reload choice only counts for LinkAndEmbed; for example, Embed with the auto
				// button checked still reports None.
				if(this.ReferenceMode == ReferenceMode.LinkAndEmbed)
				{
					if(_autoReloadRadioButton.Checked)
						return PELTELOR.ElreVia.Core.External.AutoUpdateMode.Auto;
					else if(_promptReloadRadioButton.Checked)
						return PELTELOR.ElreVia.Core.External.AutoUpdateMode.Prompt;
					else if(_noReloadRadioButton.Checked)
						return PELTELOR.ElreVia.Core.External.AutoUpdateMode.None;

					Debug.Fail("Unknown AutoUpdateMode.");
					return PELTELOR.ElreVia.Core.External.AutoUpdateMode.Prompt;
				}
				return PELTELOR.ElreVia.Core.External.AutoUpdateMode.None;
			}
			set
			{
				// Values outside these three cases leave the reload buttons as they are.
				switch(value)
				{
					case PELTELOR.ElreVia.Core.External.AutoUpdateMode.Auto:
						_autoReloadRadioButton.Checked = true;
						break;
					case PELTELOR.ElreVia.Core.External.AutoUpdateMode.Prompt:
						_promptReloadRadioButton.Checked = true;
						break;
					case PELTELOR.ElreVia.Core.External.AutoUpdateMode.None:
						_noReloadRadioButton.Checked = true;
						break;
				}
			}
		}

		/// <summary>
		/// Opens the path only to probe access; the stream is always closed in finally. On failure,
		/// the exception text and the path box are passed back through the ref parameters.
		/// </summary>
		public bool Validate(ref string stMessage, ref Control failedControl)
		{
			System.IO.Stream fileStream = null;

			try
			{
				fileStream = AuthFile.OpenRead(_filePathTextBox.Text);
				return true;
			}
			catch(Exception ex)
			{
				stMessage = ex.Message;
				failedControl = _filePathTextBox;
				return false;
			}
			finally
			{
				if(fileStream != null)
					fileStream.Close();
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad (e);

			// Runs once the form loads, so enabled states reflect values assigned through
			// properties before then.
			UpdateControlStates();
		}

		private void UpdateControlStates()
		{
			_updateGroupBox.Enabled = _linkAndEmbedRadioButton.Checked;
			// A path of only whitespace counts as empty.
			_propertiesButton.Enabled = _filePathTextBox.Text.Trim().Length > 0;
		}

		#region Vom Windows Form Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExternalFileDialog));
			this._nameTextBox = new System.Windows.Forms.TextBox();
			this._nameLabel = new System.Windows.Forms.Label();
			this._filePathLabel = new System.Windows.Forms.Label();
			this._filePathTextBox = new System.Windows.Forms.TextBox();
			this._browseFilePathButton = new System.Windows.Forms.Button();
			this._propertiesButton = new System.Windows.Forms.Button();
			this._openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this._linkRadioButton = new System.Windows.Forms.RadioButton();
			this._linkAndEmbedRadioButton = new System.Windows.Forms.RadioButton();
			this._embedRadioButton = new System.Windows.Forms.RadioButton();
			this._modeGroupBox = new System.Windows.Forms.GroupBox();
			this._updateGroupBox = new System.Windows.Forms.GroupBox();
			this._noReloadRadioButton = new System.Windows.Forms.RadioButton();
			this._promptReloadRadioButton = new System.Windows.Forms.RadioButton();
			this._autoReloadRadioButton = new System.Windows.Forms.RadioButton();
			this._okButton = new System.Windows.Forms.Button();
			this._cancelButton = new System.Windows.Forms.Button();
			this._divider = new System.Windows.Forms.GroupBox();
			this._errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
			this._modeGroupBox.SuspendLayout();
			this._updateGroupBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._errorProvider)).BeginInit();
			this.SuspendLayout();
			// 
			// _nameTextBox
			// 
			resources.ApplyResources(this._nameTextBox, "_nameTextBox");
			this._nameTextBox.Name = "_nameTextBox";
			// 
			// _nameLabel
			// 
			resources.ApplyResources(this._nameLabel, "_nameLabel");
			this._nameLabel.Name = "_nameLabel";
			// 
			// _filePathLabel
			// 
			resources.ApplyResources(this._filePathLabel, "_filePathLabel");
			this._filePathLabel.Name = "_filePathLabel";
			// 
			// _filePathTextBox
			// 
			resources.ApplyResources(this._filePathTextBox, "_filePathTextBox");
			this._filePathTextBox.Name = "_filePathTextBox";
			this._filePathTextBox.TextChanged += new System.EventHandler(this.OnFilePathTextBoxTextChanged);
			// 
			// _browseFilePathButton
			// 
			resources.ApplyResources(this._browseFilePathButton, "_browseFilePathButton");
			this._browseFilePathButton.Name = "_browseFilePathButton";
			this._browseFilePathButton.Click += new System.EventHandler(this.OnBrowseFilePathButtonClick);
			// 
			// _propertiesButton
			// 
			resources.ApplyResources(this._propertiesButton, "_propertiesButton");
			this._propertiesButton.Name = "_propertiesButton";
			this._propertiesButton.Click += new System.EventHandler(this.OnPropertiesButtonClick);
			// 
			// _openFileDialog
			// 
			resources.ApplyResources(this._openFileDialog, "_openFileDialog");
			// 
			// _linkRadioButton
			// 
			this._linkRadioButton.Checked = true;
			resources.ApplyResources(this._linkRadioButton, "_linkRadioButton");
			this._linkRadioButton.Name = "_linkRadioButton";
			this._linkRadioButton.TabStop = true;
			this._linkRadioButton.CheckedChanged += new System.EventHandler(this.OnLinkRadioButtonCheckedChanged);
			// 
			// _linkAndEmbedRadioButton
			// 
			resources.ApplyResources(this._linkAndEmbedRadioButton, "_linkAndEmbedRadioButton");
			this._linkAndEmbedRadioButton.Name = "_linkAndEmbedRadioButton";
			this._linkAndEmbedRadioButton.CheckedChanged += new System.EventHandler(this.OnLinkAndEmbedRadioButtonCheckedChanged);
			// 
			// _embedRadioButton
			// 
			resources.ApplyResources(this._embedRadioButton, "_embedRadioButton");
			this._embedRadioButton.Name = "_embedRadioButton";
			this._embedRadioButton.CheckedChanged += new System.EventHandler(this.OnEmbedRadioButtonCheckedChanged);
			// 
			// _modeGroupBox
			// 
			this._modeGroupBox.Controls.Add(this._linkAndEmbedRadioButton);
			this._modeGroupBox.Controls.Add(this._embedRadioButton);
			this._modeGroupBox.Controls.Add(this._linkRadioButton);
			resources.ApplyResources(this._modeGroupBox, "_modeGroupBox");
			this._modeGroupBox.Name = "_modeGroupBox";
			this._modeGroupBox.TabStop = false;
			// 
			// _updateGroupBox
			// 
			this._updateGroupBox.Controls.Add(this._noReloadRadioButton);
			this._updateGroupBox.Controls.Add(this._promptReloadRadioButton);
			this._updateGroupBox.Controls.Add(this._autoReloadRadioButton);
			resources.ApplyResources(this._updateGroupBox, "_updateGroupBox");
			this._updateGroupBox.Name = "_updateGroupBox";
			this._updateGroupBox.TabStop = false;
			// 
			// _noReloadRadioButton
			// 
			resources.ApplyResources(this._noReloadRadioButton, "_noReloadRadioButton");
			this._noReloadRadioButton.Name = "_noReloadRadioButton";
			// 
			// _promptReloadRadioButton
			// 
			this._promptReloadRadioButton.Checked = true;
			resources.ApplyResources(this._promptReloadRadioButton, "_promptReloadRadioButton");
			this._promptReloadRadioButton.Name = "_promptReloadRadioButton";
			this._promptReloadRadioButton.TabStop = true;
			// 
			// _autoReloadRadioButton
			// 
			resources.ApplyResources(this._autoReloadRadioButton, "_autoReloadRadioButton");
			this._autoReloadRadioButton.Name = "_autoReloadRadioButton";
			// 
			// _okButton
			// 
			this._okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			resources.ApplyResources(this._okButton, "_okButton");
			this._okButton.Name = "_okButton";
			// 
			// _cancelButton
			// 
			this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			resources.ApplyResources(this._cancelButton, "_cancelButton");
			this._cancelButton.Name = "_cancelButton";
			// 
			// _divider
			// 
			resources.ApplyResources(this._divider, "_divider");
			this._divider.Name = "_divider";
			this._divider.TabStop = false;
			// 
			// _errorProvider
			// 
			this._errorProvider.ContainerControl = this;
			// 
			// ExternalFileDialog
			// 
			this.AcceptButton = this._okButton;
			resources.ApplyResources(this, "$this");
			this.CancelButton = this._cancelButton;
			this.Controls.Add(this._divider);
			this.Controls.Add(this._cancelButton);
			this.Controls.Add(this._okButton);
			this.Controls.Add(this._browseFilePathButton);
			this.Controls.Add(this._propertiesButton);
			this.Controls.Add(this._filePathTextBox);
			this.Controls.Add(this._filePathLabel);
			this.Controls.Add(this._modeGroupBox);
			this.Controls.Add(this._updateGroupBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExternalFileDialog";
			this.ShowInTaskbar = false;
			this._modeGroupBox.ResumeLayout(false);
			this._updateGroupBox.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this._errorProvider)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void OnFilePathTextBoxTextChanged(object sender, EventArgs e)
		{
			try
			{
				// Example: "C:\img\logo.png" gives "logo". If the path text makes this call throw,
				// the name box keeps its previous text.
				_nameTextBox.Text = System.IO.Path.GetFileNameWithoutExtension(_filePathTextBox.Text);
			}
			catch
			{
				// Ignore
			}
			UpdateControlStates();
		}

		private void OnEmbeddedCheckBoxCheckedChanged(object sender, EventArgs e)
		{
			UpdateControlStates();
		}

		private void OnBrowseFilePathButtonClick(object sender, EventArgs e)
		{
			try
			{
				_openFileDialog.FileName = _filePathTextBox.Text;
				// Multiselect lets the user pick several files, so the result is handled for more
				// than one name.
				_openFileDialog.Multiselect = true;

				if(_stImageFilter != null && _stImageFilter != "")
					_openFileDialog.Filter = _stImageFilter;
	
				if(_openFileDialog.ShowDialog(this) == DialogResult.OK)
				{
					// Several files are joined with '|' and the trailing separator is removed; for
					// example, a.png and b.png become "a.png|b.png".
					if(_openFileDialog.FileNames.Length > 1)
					{
						string stFileNames = String.Empty;

						foreach(string stFileName in _openFileDialog.FileNames)
							stFileNames += stFileName +"|";

						stFileNames = stFileNames.Remove(stFileNames.Length-1);
							_filePathTextBox.Text = stFileNames;
					}
					else
						_filePathTextBox.Text = _openFileDialog.FileName;
				}
			}
			catch
			{
				// If anything above throws, the dialog is shown again with no preset name, and
				// only the single FileName is taken.
				_openFileDialog.FileName = String.Empty;
				
				if(_openFileDialog.ShowDialog(this) == DialogResult.OK)
					_filePathTextBox.Text = _openFileDialog.FileName;
			}

		}

		private void OnPropertiesButtonClick(object sender, EventArgs e)
		{
			System.IO.Stream fileStream = null;
	
            try
            {
                // Prüft, ob der Benutzer das Recht hat auf die Datei zuzugreifen
                fileStream = AuthFile.OpenRead(_filePathTextBox.Text);
	
                // Shows the shell's properties sheet for the file; it is reached only if the open
                // above succeeded.
                PELTELOR.ElreVia.PInvoke.Shell32.SHObjectProperties(
					this.Handle, 
					(uint) PELTELOR.ElreVia.PInvoke.Shell32.SHOP.FILEPATH,
					_filePathTextBox.Text, 
					null );
            }
            catch (Exception ex)
            {
				// Failures from either step are shown as a message and are not passed to the
				// caller.
				APEnvironment.Engine.MessageService.Error(ex.Message);
            }
			finally
			{
				if(fileStream != null)
					fileStream.Close();
			}
		}

		private void OnLinkRadioButtonCheckedChanged(object sender, EventArgs e)
		{
			// Any change to the mode buttons refreshes the reload group's enabled state.
			UpdateControlStates();	
		}

		private void OnLinkAndEmbedRadioButtonCheckedChanged(object sender, EventArgs e)
		{
			UpdateControlStates();	
		}

		private void OnEmbedRadioButtonCheckedChanged(object sender, EventArgs e)
		{
			// Choosing Embed clears the error marks that IsInLibrary placed on the link options.
			_errorProvider.SetError(_linkAndEmbedRadioButton, null);
			_errorProvider.SetError(_linkRadioButton, null);
			UpdateControlStates();	
		}
	}
}

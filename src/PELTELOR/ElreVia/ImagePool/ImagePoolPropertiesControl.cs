/*
 * Property page for an image pool, reading and writing an ImagePoolPropertiesObject attached to
 * the edited object through the parent editor passed to Initialize. Reload fills the controls from
 * the stored property, including a combo box of all text list objects in the primary project.
 * Change handlers write each edit back immediately to a modifiable copy. Save only acts on commit,
 * dropping the language model when download by visualization is off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.ProjectInfoObject;
using PELTELOR.ElreVia.TextList;

namespace PELTELOR.ElreVia.ImagePool
{
	public class ImagePoolPropertiesControl : UserControl, IPropertiesEditorView, IEditor
	{
		#region Designer
		private IEditor _editor;
		/// <summary>
		/// Set while controls are being filled programmatically so the change handlers do not write
		/// those values back as edits.
		/// </summary>
		private bool _bDuringReload;

		public ImagePoolPropertiesControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Must be called before any member that uses _editor, since ProjectHandle, ObjectGuid and
		/// the object accessors all forward to it.
		/// </summary>
		public void Initialize(IEditor editor)
		{
		    if (editor == null) throw new ArgumentNullException("editor"); 
			_editor = editor;
		}
		#endregion

		#region IPropertiesEditorView Member

		public Control Control
		{
			get { return this; }
		}

		public int ProjectHandle
		{
			get { return _editor.ProjectHandle; }
		}

		public Guid ObjectGuid
		{
			get { return _editor.ObjectGuid; }
		}

		public void SetObject(int nProjectHandle, Guid objectGuid)
		{
			// do nothing
		}

		private static readonly Guid ProjectInfoObject = new Guid("{11C0FC3A-9BCF-4dd8-AC38-EFB93363E521}");
		private static readonly string VisuSymbolLibrary = "VisuSymbolLibrary";

		public void Reload()
		{
			try
			{
				_bDuringReload = true;
				ImagePoolPropertiesObject property = GetProperty(false);
				string stTextList = string.Empty;
				if (property != null)
				{
					stTextList = property.SymbolTextList;
				}
				
				int iSelectedIndex = 0;
				Guid[] allObjectGuids = APEnvironment.ObjectMgr.GetAllObjects(APEnvironment.Engine.Projects.PrimaryProject.Handle);
				List<string> allTextListNames = new List<string>();
				// Index 0 is an empty entry meaning no text list; it stays selected when no text
				// list name matches the stored one.
				allTextListNames.Add (string.Empty);
				foreach (Guid objectGuid in allObjectGuids)
				{
					IMetaObjectStub metaObjectStub = APEnvironment.ObjectMgr.GetMetaObjectStub(APEnvironment.Engine.Projects.PrimaryProject.Handle, objectGuid);
					
					if (typeof(ITextListObject).IsAssignableFrom (metaObjectStub.ObjectType))
					{
						allTextListNames.Add (metaObjectStub.Name);
						// The match is case-sensitive, and if several names match, the last one
						// found wins.
						if (metaObjectStub.Name.Equals (stTextList))
						{
							iSelectedIndex = allTextListNames.Count - 1;
						}
					}
				}

				_cbSymbolTextList.Items.Clear();
				_cbSymbolTextList.Items.AddRange (allTextListNames.ToArray());
				if (property != null)
				{
					_cbDownloadOnlyUsedImages.Checked = property.DownloadOnlyUsedImages;
					_downloadByVisu.Checked = property.DownloadByVisu;
					_cbInternalUsage.Checked = property.Internal;
				    _cbSymbolTextList.SelectedIndex = iSelectedIndex;
                }
				else
				{
					// Without a stored property the controls show defaults, with download by
					// visualization checked.
					_cbDownloadOnlyUsedImages.Checked = false;
					_downloadByVisu.Checked = true;
					_cbInternalUsage.Checked = false;
				    _cbSymbolTextList.SelectedIndex = iSelectedIndex;
				}
			}
			finally
			{
				_bDuringReload = false;
			}
		}

		public void Save(bool bCommit)
		{
			// Only a committed save acts: when download by visualization is off, the object's
			// language model is removed.
			if (bCommit)
			{
				ImagePoolPropertiesObject property = GetProperty(false);
				if (property != null && !property.DownloadByVisu)
				{
					APEnvironment.LanguageModelMgr.RemoveLanguageModelOfObject (ProjectHandle, ObjectGuid);
				}
			}
		}

		#endregion

		#region IEditor Member
		
		/// <summary>
		/// Returns the actual IMetaObject to read
		/// </summary>
		public IMetaObject GetObjectToRead()
		{
			// because it was copied by parent editor
			return _editor.GetObjectToRead();
		}

		/// <summary>
		/// Returns the IMetaObject to modify
		/// </summary>
		public IMetaObject GetObjectToModify()
		{
			// because it was copied by parent editor
			return _editor.GetObjectToModify();
		}

		#endregion
		#region Designer

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox _cbDownloadOnlyUsedImages;
		private System.Windows.Forms.ToolTip _tooltip;
		private System.Windows.Forms.CheckBox _cbInternalUsage;
		private System.Windows.Forms.GroupBox _gbSymbol;
		private System.Windows.Forms.ComboBox _cbSymbolTextList;
		private System.Windows.Forms.Label _lbSymbolTextList;
		private System.Windows.Forms.Button _btMarkLibAsSymbolLib;
		private System.Windows.Forms.CheckBox _downloadByVisu;

		private void _cbDownloadOnlyUsedImages_CheckedChanged(object sender, System.EventArgs e)
		{
			if (!_bDuringReload)
			{
				ImagePoolPropertiesObject property = GetProperty(true);
				if (property == null) 
				{ // reset to old value, no object to modify
					// Toggling back inside ResetValue sets the reload flag, so this handler does
					// not run again for the reverted value.
					ResetValue( delegate { _cbDownloadOnlyUsedImages.Checked = !_cbDownloadOnlyUsedImages.Checked; }); 
					return;
				}
				property.DownloadOnlyUsedImages = _cbDownloadOnlyUsedImages.Checked;
			}
		}

		private delegate void VoidDelegate();
		private void ResetValue (VoidDelegate callback)
		{
			if (callback == null) throw new ArgumentNullException("callback");

			try
			{
				_bDuringReload = true;
				callback();//function executed
			}
			finally
			{
				_bDuringReload = false;
			}
		}


		/// <summary>
		/// For modification, a failure to get the object yields null, and a missing property is
		/// created and attached. For reading, a missing property is simply returned as null.
		/// </summary>
		private ImagePoolPropertiesObject GetProperty (bool bToModify)
		{
			IMetaObject mo;
			if (bToModify)
			{
				try
				{
					mo = GetObjectToModify();
				}
				catch
				{
					mo = null;
				}
			}
			else
			{
				mo = GetObjectToRead();
			}
			if (mo != null)
			{
				ImagePoolPropertiesObject property = (ImagePoolPropertiesObject)mo.GetProperty(ImagePoolPropertiesObject.TypeGuid);
				if (property == null)
				{
					if (bToModify)
					{
						property = new ImagePoolPropertiesObject();
						mo.AddProperty(property);
					}
				}
				return property;
			}
			return null;
		}

		private void _cbInternalUsage_CheckedChanged(object sender, System.EventArgs e)
		{
			if (!_bDuringReload)
			{
				ImagePoolPropertiesObject property = GetProperty(true);
				if (property == null) 
				{ // reset to old value, no object to modify
					ResetValue( delegate { _cbInternalUsage.Checked = !_cbInternalUsage.Checked; }); 
					return;
				}
				property.Internal = _cbInternalUsage.Checked;
			}
		}

		private void _downloadByVisu_CheckedChanged(object sender, System.EventArgs e)
		{
			if (!_bDuringReload)
			{
				ImagePoolPropertiesObject property = GetProperty(true);
				if (property == null) 
				{ // reset to old value, no object to modify
					ResetValue( delegate { _downloadByVisu.Checked = !_downloadByVisu.Checked; }); 
					return;
				}
				property.DownloadByVisu = _downloadByVisu.Checked;
			}		
		}


		private void _btMarkLibAsSymbolLib_Click(object sender, EventArgs e)
		{
			// Marks the project as a symbol library in the project info object, writes that object
			// back and then runs the associated command if the command manager supports it.
			Guid cdtMarkAsSymbolLibrary = new Guid("{8DE1B44E-6065-4fd8-8E10-490EA0168F7C}");
			if (APEnvironment.ObjectMgr.ExistsObject(ProjectHandle, ProjectInfoObject))
			{
				IMetaObject mo = null;
				try
				{
					mo = APEnvironment.ObjectMgr.GetObjectToModify(ProjectHandle, ProjectInfoObject);
					(mo.Object as IProjectInfoObject).PutValue(VisuSymbolLibrary, true);
				}
				catch
				{
					// do nothing
				}
				finally
				{
					// The object is written back whenever it was obtained, even if setting the
					// value failed.
					if (mo != null) APEnvironment.ObjectMgr.SetObject(mo, true, null);
				}
				if (APEnvironment.Engine.CommandManager is ICommandManager2)
				{
					(APEnvironment.Engine.CommandManager as ICommandManager2).ExecuteCommand(cdtMarkAsSymbolLibrary, "###InsertOnlyVisuElems###");
				}
			}
		}

		private void _cbSymbolTextList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (!_bDuringReload)
			{
				// Only assigning the text list goes through the IImagePoolObjectProperty3
				// interface; a null result leaves the edit unsaved and not reverted.
				IImagePoolObjectProperty3 iprop = GetProperty(true);
				if (iprop != null)
				{
					// Selecting the empty first entry stores an empty string.
					iprop.SymbolTextList = _cbSymbolTextList.SelectedItem.ToString();
				}
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode für die Designerunterstützung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImagePoolPropertiesControl));
			this._cbDownloadOnlyUsedImages = new System.Windows.Forms.CheckBox();
			this._tooltip = new System.Windows.Forms.ToolTip(this.components);
			this._cbInternalUsage = new System.Windows.Forms.CheckBox();
			this._gbSymbol = new System.Windows.Forms.GroupBox();
			this._cbSymbolTextList = new System.Windows.Forms.ComboBox();
			this._lbSymbolTextList = new System.Windows.Forms.Label();
			this._btMarkLibAsSymbolLib = new System.Windows.Forms.Button();
			this._downloadByVisu = new System.Windows.Forms.CheckBox();
			this._gbSymbol.SuspendLayout();
			this.SuspendLayout();
			// 
			// _cbDownloadOnlyUsedImages
			// 
			resources.ApplyResources(this._cbDownloadOnlyUsedImages, "_cbDownloadOnlyUsedImages");
			this._cbDownloadOnlyUsedImages.Name = "_cbDownloadOnlyUsedImages";
			this._cbDownloadOnlyUsedImages.UseVisualStyleBackColor = true;
			this._cbDownloadOnlyUsedImages.CheckedChanged += new System.EventHandler(this._cbDownloadOnlyUsedImages_CheckedChanged);
			// 
			// _cbInternalUsage
			// 
			resources.ApplyResources(this._cbInternalUsage, "_cbInternalUsage");
			this._cbInternalUsage.Name = "_cbInternalUsage";
			this._cbInternalUsage.UseVisualStyleBackColor = true;
			this._cbInternalUsage.CheckedChanged += new System.EventHandler(this._cbInternalUsage_CheckedChanged);
			// 
			// _gbSymbol
			// 
			this._gbSymbol.Controls.Add(this._cbSymbolTextList);
			this._gbSymbol.Controls.Add(this._lbSymbolTextList);
			this._gbSymbol.Controls.Add(this._btMarkLibAsSymbolLib);
			resources.ApplyResources(this._gbSymbol, "_gbSymbol");
			this._gbSymbol.Name = "_gbSymbol";
			this._gbSymbol.TabStop = false;
			// 
			// _cbSymbolTextList
			// 
			this._cbSymbolTextList.FormattingEnabled = true;
			resources.ApplyResources(this._cbSymbolTextList, "_cbSymbolTextList");
			this._cbSymbolTextList.Name = "_cbSymbolTextList";
			this._cbSymbolTextList.SelectedIndexChanged += new System.EventHandler(this._cbSymbolTextList_SelectedIndexChanged);
			// 
			// _lbSymbolTextList
			// 
			resources.ApplyResources(this._lbSymbolTextList, "_lbSymbolTextList");
			this._lbSymbolTextList.Name = "_lbSymbolTextList";
			// 
			// _btMarkLibAsSymbolLib
			// 
			resources.ApplyResources(this._btMarkLibAsSymbolLib, "_btMarkLibAsSymbolLib");
			this._btMarkLibAsSymbolLib.Name = "_btMarkLibAsSymbolLib";
			this._btMarkLibAsSymbolLib.UseVisualStyleBackColor = true;
			this._btMarkLibAsSymbolLib.Click += new System.EventHandler(this._btMarkLibAsSymbolLib_Click);
			// 
			// _downloadByVisu
			// 
			resources.ApplyResources(this._downloadByVisu, "_downloadByVisu");
			this._downloadByVisu.Name = "_downloadByVisu";
			this._downloadByVisu.UseVisualStyleBackColor = true;
			this._downloadByVisu.CheckedChanged += new System.EventHandler(this._downloadByVisu_CheckedChanged);
			// 
			// ImagePoolPropertiesControl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this._downloadByVisu);
			this.Controls.Add(this._gbSymbol);
			this.Controls.Add(this._cbInternalUsage);
			this.Controls.Add(this._cbDownloadOnlyUsedImages);
			this.Name = "ImagePoolPropertiesControl";
			this._gbSymbol.ResumeLayout(false);
			this._gbSymbol.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#endregion
	}
}

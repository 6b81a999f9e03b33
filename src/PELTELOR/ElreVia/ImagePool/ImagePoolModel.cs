/*
 * Holds the rows of the image pool table. Each ImagePoolNode is one top-level row under the
 * model's sentinel, with four columns: ID, file, image and link type. Load rebuilds the file and
 * link-type columns with project-specific renderers and editors, then refills the rows from an
 * IImagePoolObject between BeginUpdate and EndUpdate. A node's SetValue snapshots its old state
 * and reports through ImagePoolModel.RaiseValueChanged, which raises FileNameChanged only outside
 * an update and then the table's change event. Rows are reordered by comparers, and the model
 * remembers the last column sort so that a reload keeps it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ImagePool
{
    using PELTELOR.ElreVia.ImagePool;
	using PELTELOR.ElreVia.Controls.Controls;
	using PELTELOR.ElreVia.Core.Objects;
    using PELTELOR.ElreVia.Core.External;

	/// <summary>
	/// Summary description for ImagePoolNode.
	/// </summary>
	public class ImagePoolNode : ITreeTableNode2
	{
		#region Construction
		/// <summary>
		/// A null id or file id is rejected, while the image may be null; Load passes -1 as the
		/// item id when the item carries none.
		/// </summary>
		public ImagePoolNode(ImagePoolModel model, string stID, string stFileID,int nItemId, Image image)
		{
			if (model == null) 
				throw(new ArgumentNullException("model"));
			if (stID == null)
				throw(new ArgumentNullException("stID"));
			if (stFileID == null)
				throw(new ArgumentNullException("stFileID"));
			
			_model = model;
			_stID = stID;
			_stFileID = stFileID;
			_image = image;
			_nItemId = nItemId;
		}

		/// <summary>
		/// Refreshes the id, file id and image from a pool item without touching ItemId and without
		/// raising a change event.
		/// </summary>
		internal void UpdateFromItem (IImagePoolItem item, Image img)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			
			_stID = item.ID;
			_stFileID = item.FileID;
			_image = img;

		}
		#endregion

		#region Member functions
		public string ID { get{ return(_stID); }set{ _stID = value; } }
		public string FileID { get{ return(_stFileID); }set{ _stFileID = value; } }
		public int ItemId { get{ return(_nItemId); }set{ _nItemId = value; } }
		internal ImagePoolModel Model{ get{ return( _model ); } }
		#endregion
		#region ITreeTableNode Members

		/// <summary>
		/// A row counts as empty only when both its id and its file id are null or empty.
		/// </summary>
		public bool IsEmpty { get
				{ return (string.IsNullOrEmpty(_stID) && string.IsNullOrEmpty(_stFileID));} }

		public bool HasChildren{ get{ return( false ); } }

		public int ChildCount { get { return( 0 ); } }

		/// <summary>
		/// The file and link-type columns return the same file id string, and their renderers
		/// decide how it is shown. A missing image is returned as an empty string, not null.
		/// </summary>
		public object GetValue(int nColumnIndex)
		{
			
			switch (nColumnIndex)
			{
				case COLUMNINDEX_ID: // ID			
					return(_stID);
				case COLUMNINDEX_EXTERNALFILEOBJECT:// external file filter  
					return(_stFileID);
				case COLUMNINDEX_IMAGE:// image
					if (_image != null ) 
						return(_image);
					else 
						return(string.Empty);
				case COLUMNINDEX_LINK_TYPE: // link type
                    return (_stFileID);
				default:
					throw(new ArgumentOutOfRangeException("nColumnIndex"));
			}
		}
		
		/// <summary>
		/// For the file column a string must split on '|' into exactly two parts, id and path.
		/// "3|img.png" is accepted, "3|a|b.png" shows an error and is dropped, and "3| " is dropped
		/// silently because its path is blank.
		/// </summary>
		public void SetValue(int nColumnIndex, object value)
		{
			if (value == null)
				throw(new ArgumentNullException("value"));

			if (nColumnIndex == COLUMNINDEX_EXTERNALFILEOBJECT)
			{
				string stFileName = value as string;

				if (stFileName != null)
				{
					// split the filename into fileId and path
					string[] arr = stFileName.Split('|');
					if (arr.Length != 2)
					{
						APEnvironment.MessageService.Error(Strings.FileNameContainsVerticalBar, 
							"ImagePoolModel_FileNameContainsVerticalBar");
						return;
					}
					if (arr[1].Trim() == "")
						return;
				}
			}
		
			// Copies the state before the change, so that the change event can carry both the old
			// and the new values.
			ImagePoolNode oldNode = new ImagePoolNode(_model, 
				_stID, _stFileID,_nItemId, _image);
					

			switch (nColumnIndex)
			{
				case COLUMNINDEX_ID: // ID
					_stID = (string)value;
					break;
				case COLUMNINDEX_EXTERNALFILEOBJECT:
 					this._stFileID = (string)value;
					break;
				case COLUMNINDEX_IMAGE: // image
					this._image = (Image)value;
					break;
				case COLUMNINDEX_LINK_TYPE:
					this._stFileID = (string)value;
                    // A bare "|" has neither id nor path, so it is stored as empty, which means no
                    // file.
                    if (_stFileID == "|") // it happens sometimes 
						_stFileID = string.Empty;
					break;
				default:
					throw(new ArgumentOutOfRangeException("nColumnIndex"));
			}
			
			// Raised after every accepted change, even when the new value equals the old one.
			RaiseValueChanged(oldNode);
		}

		public int GetIndex(ITreeTableNode node)
		{
			// no children -  useless
			return(-1);
		}

		public void SwapChildren(int nIndex1, int nIndex2)
		{
			// no children - useless
		}

		public ITreeTableNode GetChild(int nIndex)
		{
			// no children - useless
			return( null );
		}
		
		public bool IsEditable(int nColumnIndex)
		{
			switch (nColumnIndex)
			{
				case COLUMNINDEX_ID:
					return( true );
				case COLUMNINDEX_EXTERNALFILEOBJECT:
					return (true);
				case COLUMNINDEX_IMAGE:
					return (false);
				case COLUMNINDEX_LINK_TYPE:
					return (true);
				default:
					throw( new ArgumentOutOfRangeException( "nColumnIndex" ) );
			}
		}

		/// <summary>
		/// All rows hang directly under the model's sentinel. Index is looked up from the sentinel
		/// on each call rather than stored, so it follows sorting and removal.
		/// </summary>
		public ITreeTableNode Parent {get{return Model.Sentinel;}}

		private int Index{get{return Model.Sentinel.GetIndex(this);}}

		private TreeTableModelEventArgs CreateEventArgs(ITreeTableNode oldNode)
		{
			return new TreeTableModelEventArgs(oldNode,
				Index, this);
		}

		private void RaiseValueChanged(ITreeTableNode oldNode)
		{
			Model.RaiseValueChanged(CreateEventArgs(oldNode));
		}

		#endregion

		public const int COLUMNINDEX_ID = 0;
		public const int COLUMNINDEX_EXTERNALFILEOBJECT = 1;
		public const int COLUMNINDEX_IMAGE = 2;
		public const int COLUMNINDEX_LINK_TYPE = 3;
		#region Member variables
		private ImagePoolModel _model;
		private string _stID;
		private string _stFileID;
		private Image _image;
		private int _nItemId;
		#endregion

        #region ITreeTableNode2 Members

        /// <summary>
        /// A tooltip appears only on the link-type cell of a library project, and only when the
        /// referenced file is not both embedded and frozen; every other case returns an empty
        /// string.
        /// </summary>
        public string GetToolTipText(int nColumnIndex)
        {
            IFileReference fileRef = _model.GetFileReference(FileID);

            if (nColumnIndex == COLUMNINDEX_LINK_TYPE && _model.IsInLibrary() && fileRef != null)
                if (!fileRef.Embedded || !fileRef.Frozen)
                    return Strings.ImageLinkInLibrary_Tooltip;

            return String.Empty;
        }

        #endregion
    }

	#region ImagePoolComparerIndexMapping
    /// <summary>
    /// Sorts nodes into the positions given by an id-to-index map; a null map leaves all nodes
    /// comparing equal.
    /// </summary>
    internal class ImagePoolComparerIndexMapping: IComparer
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="idToIndexMapping">Maps IDs (key) to indices (value)</param>
		public ImagePoolComparerIndexMapping(Dictionary<string, int> idToIndexMapping)
		{
			_idToIndexMapping = idToIndexMapping;
		}

		#region IComparer Members

		/// <summary>
		/// Compares the nodes by the indices their IDs are mapped to.
		/// IDs without a mapped index sort before all others.
		/// </summary>
		/// <param name="o1">ImagePoolNode 1</param>
		/// <param name="o2">ImagePoolNode 2</param>
		public int Compare(object o1, object o2)
		{
			ImagePoolNode tln1 = (ImagePoolNode)o1;
			ImagePoolNode tln2 = (ImagePoolNode)o2;

            // An unmapped id takes -1: with the map {a:0, b:1}, a node "c" gets -1 and sorts
            // before "a".
            int index1 = -1;
            int index2 = -1;

            if (_idToIndexMapping != null)
            {
                if (_idToIndexMapping.ContainsKey(tln1.ID))
                    index1 = _idToIndexMapping[tln1.ID];
                if (_idToIndexMapping.ContainsKey(tln2.ID))
                    index2 = _idToIndexMapping[tln2.ID];
            }

            if (index1 == index2)
                return 0;
            if (index1 > index2)
                return 1;
                return -1;
        }
		#endregion

		/// <summary>
		/// Check if one of our two nodes is an empty node; jump out if so.
		/// </summary>
		/// <returns>True if one of our two nodes is an empty node. False else.</returns>
		internal static bool IsEmptyNode(ImagePoolNode tln1, ImagePoolNode tln2, out int nResult)
		{
			bool bIsEmptyNode = false;
			if ( tln1.IsEmpty && !tln2.IsEmpty )
			{
				bIsEmptyNode = true;
				nResult = 1;
			}
			else if ( !tln1.IsEmpty && tln2.IsEmpty )
			{
				bIsEmptyNode = true;
				nResult = -1;
			}
			else
			{
				nResult = 0;
			}
			return bIsEmptyNode;
		}

		#region Member variables
        /// <summary>
        /// Maps IDs (key) to indices (value).
        /// </summary>
        private Dictionary<string, int> _idToIndexMapping;
		#endregion
	}
	#endregion

	/// <summary>
	/// Summary description for ImagePoolModel.
	/// </summary>

	public class ImagePoolModel : AbstractTreeTableModel
	{
		//Event
		public event EventHandler FileNameChanged;

		#region Construction
		/// <summary>
		/// Columns are added in the order of the COLUMNINDEX constants; Load later replaces the
		/// file and link-type columns with project-specific ones.
		/// </summary>
		public ImagePoolModel()
		{
			UnderlyingModel.AddColumn(Strings.ID, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, true);
			UnderlyingModel.AddColumn(Strings.File_Name, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, true);
			UnderlyingModel.AddColumn(Strings.Image, HorizontalAlignment.Left, ImageTreeTableViewRenderer.Image, TextBoxTreeTableViewEditor.TextBox, false);
			UnderlyingModel.AddColumn(Strings.LinkType, HorizontalAlignment.Left, LabelTreeTableViewRenderer.NormalString, TextBoxTreeTableViewEditor.TextBox, false);
		}
		#endregion

		#region Member functions

        internal bool IsInLibrary ()
        {
            return ImagePoolUtilities.IsInLibrary(_nOwningProjectHandle);
        }

        internal IFileReference GetFileReference(string stFileId)
        {
            return ImagePoolUtilities.GetFileReferenceById(stFileId, _nOwningProjectHandle,
                _owningObjectGuid);
        }
        
		public void SortByIndexMapping(Dictionary<string, int> idToIndexMapping)
        {
			UnderlyingModel.Sort(UnderlyingModel.Sentinel,false,
				new ImagePoolComparerIndexMapping(idToIndexMapping));
		}

		/// <summary>
		/// Resetting the remembered column means the next SortByColumn call starts over with the
		/// ascending flag set to false.
		/// </summary>
		public void SortNodes()
		{
			UnderlyingModel.Sort(UnderlyingModel.Sentinel,false,
				new ImagePoolComparer());

			_iLastSortedColumn = -1;
			_bLastSortedAscending = false;
		}

		/// <summary>
		/// The ascending flag is false on the first sort after a reset, flips when the same column
		/// is chosen again, and is true when switching columns. For example, sorting column 1, then
		/// column 1 again, then column 2 passes false, true, true.
		/// </summary>
		public void SortByColumn(int iColumnIndex)
		{
			if (iColumnIndex < 0)
				return;

			if (_iLastSortedColumn == iColumnIndex)
				_bLastSortedAscending = !_bLastSortedAscending;
			else if (_iLastSortedColumn == -1)
				_bLastSortedAscending = false;
			else
				_bLastSortedAscending = true;

			UnderlyingModel.Sort(UnderlyingModel.Sentinel,false,
				new ImagePoolColumnComparer(iColumnIndex, _bLastSortedAscending));

			_iLastSortedColumn = iColumnIndex;
		}

		public bool ReadOnly
		{
			get
			{
				return _bReadOnly;
			}
			set
			{
				_bReadOnly = value;
			}
		}


		#endregion

		/// <summary>
		/// FileNameChanged is raised first and only outside an update; the table's change event is
		/// raised in every case.
		/// </summary>
		public void RaiseValueChanged(TreeTableModelEventArgs e)
		{
			OnFileNameChanged(e);
			RaiseChanged(e);
		}

		public void RaiseTTVValueChanged(TreeTableModelEventArgs e)
		{
			RaiseChanged(e);
		}

		public void OnAllValuesChanged(EventArgs e)
		{
		
		}

		public void BeginUpdate()
		{
			++_nUpdateCount;
		}

		/// <summary>
		/// Calls nest. EndUpdate never takes the count below zero, and only the call that brings it
		/// to zero reaches OnAllValuesChanged, which does nothing in this class.
		/// </summary>
		public void EndUpdate()
		{
			_nUpdateCount = Math.Max(0, _nUpdateCount - 1);
			// bei _nUpdateCount == 0 wird jetzt alles ausgeliefert !!!
			if ((_nUpdateCount == 0))
			{
				OnAllValuesChanged(EventArgs.Empty);
			}
		}

		/// <summary>
		/// The node is created with this model as its owner, so its Parent and its change events go
		/// through this model.
		/// </summary>
		public ImagePoolNode Insert(int index, string stID, string stFileID, int nItemId ,Image image)
		{
			ImagePoolNode node =
				new ImagePoolNode(this, stID, stFileID, nItemId, image);

			UnderlyingModel.InsertRootNode(index, node);

			return(node);
		}

		public void  Remove(int nIndex)
		{
			UnderlyingModel.RemoveRootNode(nIndex);
		}

		public void  Remove(ImagePoolNode node)
		{
			UnderlyingModel.RemoveRootNode(node);
		}

		/// <summary>
		/// The row of the node with the given ItemId, or -1. Undo steps find their row by it, since
		/// a reload sorts the rows again.
		/// </summary>
		internal int GetIndexOfItemId(int nItemId)
		{
			// A linear scan that returns the first match; rows loaded without an item id all carry
			// -1.
			for (int i = 0; i < Sentinel.ChildCount; i++)
				if (((ImagePoolNode)Sentinel.GetChild(i)).ItemId == nItemId)
					return i;
			return -1;
		}

		public String Save()
		{
			return "";
		}

		/// <summary>
		/// When imagePoolObject is null, only the update counter moves. Otherwise the owning
		/// project and object are recorded first, because the new column renderers and editors and
		/// later file lookups depend on them.
		/// </summary>
		public void Load(ImagePoolEditor imagePoolEditor, IImagePoolObject imagePoolObject, bool bRLECompression)
		{
			try
			{
				BeginUpdate();
				if (imagePoolObject != null)
				{
					_nOwningProjectHandle = imagePoolObject.MetaObject.ProjectHandle;
					_owningObjectGuid = imagePoolObject.MetaObject.ObjectGuid;
					ITreeTableViewEditor fileEditView = null;
					// With RLE compression, the file column gets an RLE editor and no link-type
					// column is shown.
					if (bRLECompression)
						fileEditView = new RLECompressionTreeTableViewEditor(_nOwningProjectHandle, _owningObjectGuid);
					else
						fileEditView = new ExternalFileTreeTableViewEditor(imagePoolEditor, _nOwningProjectHandle, _owningObjectGuid, false);
                    // Removing the column and reinserting it at the same index swaps it while
                    // keeping the column order.
                    UnderlyingModel.RemoveColumn(ImagePoolNode.COLUMNINDEX_EXTERNALFILEOBJECT);
					UnderlyingModel.InsertColumn (ImagePoolNode.COLUMNINDEX_EXTERNALFILEOBJECT, Strings.File_Name, HorizontalAlignment.Left, 
						new ExternalFileTreeTableViewRenderer(false, _nOwningProjectHandle, _owningObjectGuid, false), 
						fileEditView, true);
					ITreeTableViewEditor fileLinkViewEdit = new ExternalFileTreeTableViewEditor(imagePoolEditor, _nOwningProjectHandle,
						_owningObjectGuid, true);
					// The link-type column may already be missing after an earlier load with
					// compression, so the column count is checked before removal.
					if (UnderlyingModel.ColumnCount > ImagePoolNode.COLUMNINDEX_LINK_TYPE)
                        UnderlyingModel.RemoveColumn(ImagePoolNode.COLUMNINDEX_LINK_TYPE);
					if (bRLECompression == false)
						UnderlyingModel.InsertColumn(ImagePoolNode.COLUMNINDEX_LINK_TYPE, Strings.LinkType,
							HorizontalAlignment.Left,
							new ExternalFileTreeTableViewRenderer(false, _nOwningProjectHandle, 
							_owningObjectGuid, true),
							fileLinkViewEdit, true);

					//Remove all Nodes in order to clean-up this model
					while (Sentinel.ChildCount > 0)
						Remove( 0 );
					// Add the nodes of the image pool
					for (int i = 0; i < imagePoolObject.Count; i++)
					{
						IImagePoolItem	item;
	
						item = imagePoolObject.GetImagePoolItem(i);
						// The item id stays -1 for items that do not implement IImagePoolItem2.
						int iItemId = -1;
						IImagePoolItem2 item2 = item as IImagePoolItem2;
						if (item2 != null)
							iItemId = item2.ItemId;
						this.Insert(Sentinel.ChildCount, item.ID, item.FileID, iItemId, imagePoolObject.GetImageFromID(item.ID));
					}

					// A column sort chosen earlier is applied again, so a reload keeps the visible
					// order.
					if (_iLastSortedColumn != -1)
					{
						UnderlyingModel.Sort(UnderlyingModel.Sentinel, false,
							new ImagePoolColumnComparer (_iLastSortedColumn, _bLastSortedAscending));
					}
				}
			}
			finally
			{
				// Placed in finally so that the update count drops again even when loading throws.
				EndUpdate();
			}
		}

		/// <summary>
		/// Changes made while the update count is above zero do not raise this event.
		/// </summary>
		protected void OnFileNameChanged (System.EventArgs e)
		{
			if (_nUpdateCount == 0 && FileNameChanged != null)
			{
				FileNameChanged (this, e);
			}
		}

		#region Member variables
		/// <summary>
		/// Is > 0 if there's an update in progress.
		/// </summary>
		private int _nUpdateCount = 0 ;						
		private bool _bReadOnly = false;
		
		/// <summary>
		/// These stay -1 and Guid.Empty until Load has run with a pool object.
		/// </summary>
		private int _nOwningProjectHandle = -1;
        private Guid _owningObjectGuid = Guid.Empty;
        private bool _bLastSortedAscending = false;
		/// <summary>
		/// A value of -1 means no column sort is in effect; the flag holds the last direction
		/// passed to ImagePoolColumnComparer.
		/// </summary>
		private int _iLastSortedColumn = -1;
		#endregion
	}
}

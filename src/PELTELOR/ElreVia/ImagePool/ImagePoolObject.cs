using System;
using System.Collections;
using System.Drawing;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// An image pool: a project object listing images, each an <see cref="ImagePoolItem"/> with an
	/// ID, a FileID naming its file reference and an ItemId that is unique in the pool.
	/// </summary>
	[TypeGuid("{2F6E0C7A-5B3D-4E19-9C8A-7D41B2E65F03}")]
	[StorageVersion("3.3.0.0")]
	public class ImagePoolObject : GenericObject2, IImagePoolObject5, Core.LanguageModel.ILanguageModelProvider, IFindReplaceObject
	{
		/// <summary>
		/// The namespace in which image pools name themselves.
		/// </summary>
		public static readonly Guid NamespaceGuid = new Guid("{8C0F2D6B-3A71-4B5E-9E24-61D7A90C4F18}");

		[DefaultSerialization("ImagePool")]
		[StorageVersion("3.3.0.0")]
		[DefaultDuplication(DuplicationMethod.Deep)]
		private ArrayList _items = new ArrayList();

		protected IMetaObject _metaObject;

		public ImagePoolObject()
		{
		}

		/// <summary>
		/// Setting the meta object also tells every item which pool it belongs to.
		/// </summary>
		public IMetaObject MetaObject
		{
			get { return _metaObject; }
			set
			{
				_metaObject = value;
				UpdateGuids();
			}
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public IImagePoolItem this[int nIndex]
		{
			get { return GetImagePoolItem(nIndex); }
		}

		public IImagePoolItem GetImagePoolItem(int nIndex)
		{
			return (IImagePoolItem)_items[nIndex];
		}

		public IImagePoolItem GetImagePoolItemFromID(string stID)
		{
			int nIndex;
			return ContainsID(stID, out nIndex) ? GetImagePoolItem(nIndex) : null;
		}

		public IImagePoolItem2 GetImagePoolItemFromItemId(int nItemId)
		{
			foreach (ImagePoolItem item in _items)
			{
				if (item.ItemId == nItemId)
					return item;
			}
			return null;
		}

		public IImagePoolItem GetImagePoolItemFromFileID(string stFileID)
		{
			int nIndex;
			return ContainsFileID(stFileID, out nIndex) ? GetImagePoolItem(nIndex) : null;
		}

		/// <summary>
		/// IDs are compared ignoring case, as identifiers are; the index is -1 when none matches.
		/// </summary>
		public bool ContainsID(string stID, out int nIndex)
		{
			for (nIndex = 0; nIndex < _items.Count; nIndex++)
			{
				if (string.Equals(GetImagePoolItem(nIndex).ID, stID, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			nIndex = -1;
			return false;
		}

		public bool ContainsFileID(string stFileID, out int nIndex)
		{
			for (nIndex = 0; nIndex < _items.Count; nIndex++)
			{
				if (string.Equals(GetImagePoolItem(nIndex).FileID, stFileID, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			nIndex = -1;
			return false;
		}

		public Image GetImageFromID(string stID)
		{
			IImagePoolItem item = GetImagePoolItemFromID(stID);
			return item != null ? item.Image : null;
		}

		/// <summary>
		/// A new, empty item of this pool with an ItemId no item of the pool has; it is not added.
		/// </summary>
		public IImagePoolItem2 CreateItem()
		{
			ImagePoolItem item = new ImagePoolItem(NextItemId());
			item.ContainingMetaObject = _metaObject;
			return item;
		}

		/// <summary>
		/// An item without an ItemId, or with one that another item has, gets a new one.
		/// </summary>
		public void Insert(int nIndex, IImagePoolItem item)
		{
			ImagePoolItem poolItem = (ImagePoolItem)item;
			if (poolItem.ItemId < 0 || GetImagePoolItemFromItemId(poolItem.ItemId) != null)
				poolItem.ItemId = NextItemId();
			poolItem.ContainingMetaObject = _metaObject;
			_items.Insert(nIndex, poolItem);
		}

		public void Add(IImagePoolItem item)
		{
			Insert(_items.Count, item);
		}

		public void Remove(IImagePoolItem item)
		{
			_items.Remove(item);
		}

		/// <summary>
		/// Removes every item, and the embedded file objects of their file references that no
		/// other image pool of the project lists.
		/// </summary>
		public void RemoveAll()
		{
			if (_metaObject != null)
			{
				foreach (ImagePoolItem item in _items)
				{
					IFileReference fileReference = ImagePoolUtilities.GetFileReferenceById(item.FileID, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
					if (fileReference != null && fileReference.Embedded && !Array.Exists(APEnvironment.ObjectMgr.GetAllObjects(_metaObject.ProjectHandle), guid => guid != _metaObject.ObjectGuid
						&& typeof(IImagePoolObject2).IsAssignableFrom(APEnvironment.ObjectMgr.GetMetaObjectStub(_metaObject.ProjectHandle, guid).ObjectType)
						&& ((IImagePoolObject2)APEnvironment.ObjectMgr.GetObjectToRead(_metaObject.ProjectHandle, guid).Object).GetImagePoolItemFromFileID(item.FileID) != null))
						fileReference.Embedded = false;
				}
			}
			_items.Clear();
		}

		/// <summary>
		/// Tells every item the pool's current meta object, e.g. after the pool was pasted and
		/// got a new object guid.
		/// </summary>
		public void UpdateGuids()
		{
			foreach (ImagePoolItem item in _items)
				item.ContainingMetaObject = _metaObject;
		}

		/// <summary>
		/// Items stored before ItemIds existed load with -1 and get unique ones.
		/// </summary>
		public override void AfterDeserialize()
		{
			base.AfterDeserialize();
			foreach (ImagePoolItem item in _items)
			{
				if (item.ItemId < 0)
					item.ItemId = NextItemId();
			}
			UpdateGuids();
		}

		private int NextItemId()
		{
			int nMax = 0;
			foreach (ImagePoolItem item in _items)
				nMax = Math.Max(nMax, item.ItemId);
			return nMax + 1;
		}

		#region Language model
		/// <summary>
		/// The language model of the pool, named after the pool.
		/// </summary>
		public virtual string GetLanguageModel()
		{
			if (_metaObject == null)
				throw new InvalidOperationException("This object does not belong to a meta object.");
			return GenerateLanguageModel(_metaObject.Name);
		}

		/// <summary>
		/// A function block named stName with one STRING per image, named by the image's ID, that
		/// FB_Init sets to the image's name in the CmpBitmapPool library, "Pool.ID". No model when
		/// the pool's images are not downloaded by the visualization. The empty entry row is skipped;
		/// an item whose ID is no identifier is reported at its row and left out.
		/// </summary>
		protected string GenerateLanguageModel(string stName)
		{
			ImagePoolPropertiesObject property = _metaObject.GetProperty(ImagePoolPropertiesObject.TypeGuid) as ImagePoolPropertiesObject;
			if (property != null && !property.DownloadByVisu)
				return null;
			ILibraryIdentifiers identifiers = LibraryIdentifiersFactory.CreateLibraryIdentifiers(_metaObject);
			LibraryIdentifiersFactory.LibraryIdentifersChanged += OnLibraryIdentifiersChanged;
			System.Text.StringBuilder sbVars = new System.Text.StringBuilder();
			System.Text.StringBuilder sbInit = new System.Text.StringBuilder();
			foreach (ImagePoolItem item in _items)
			{
				if (item.ID.Length == 0 && item.FileID.Length == 0)
					continue;
				if (!IsIdentifier(item.ID))
				{
					ImagePosition position = new ImagePosition();
					position.ItemId = item.ItemId;
					position.Column = 0;
					APEnvironment.MessageStorage.AddMessage(ImagePoolMessageCategory.Singleton, new ImagePoolMessage(
						string.Format(Strings.ImageIDNoIdentifier, item.ID), _metaObject.ProjectHandle, _metaObject.ObjectGuid,
						PositionHelper.CombinePosition(position.PositionId, 0), Core.Messages.Severity.Error));
					continue;
				}
				sbVars.AppendFormat("\t{0} : STRING;\n", item.ID);
				sbInit.AppendFormat("\t{0} := {1}('{2}.', '{0}');\n", item.ID, identifiers.StandardConcat, _metaObject.Name);
			}
			return "FUNCTION_BLOCK " + stName + "\nVAR\n" + sbVars + "END_VAR\nMETHOD " + CompilerMethods.Init
				+ " : BOOL\nVAR_INPUT\n\tbInitRetains : BOOL;\n\tbInCopyCode : BOOL;\nEND_VAR\n" + sbInit
				+ "END_METHOD\nEND_FUNCTION_BLOCK\n";
		}

		/// <summary>
		/// An ID names its image in IEC code, so the scanner must read all of it as one identifier.
		/// </summary>
		private static bool IsIdentifier(string stID)
		{
			Core.LanguageModel.IToken token;
			int nLength = APEnvironment.LanguageModelMgr.CreateScanner(stID, true, true, true, true).Match(Core.LanguageModel.TokenType.Identifier, true, out token);
			return nLength > 0 && nLength == stID.Length;
		}

		/// <summary>
		/// The stored model names the other kind of library identifiers: it is dropped, so the
		/// compiler asks for a new one.
		/// </summary>
		private void OnLibraryIdentifiersChanged(object sender, EventArgs e)
		{
			if (_metaObject != null)
				APEnvironment.LanguageModelMgr.RemoveLanguageModelOfObject(_metaObject.ProjectHandle, _metaObject.ObjectGuid);
		}
		#endregion

		#region Find and replace
		/// <summary>
		/// The texts that find and replace go through, one per call, in item order: the ID
		/// (column 0) and the FileID (column 1, from after its '|' as the editor replaces it) of each
		/// item; empty texts are skipped. nPosition 0 starts at the first text, a position inside a
		/// text goes on after it. nPosition and nLength are set to the text returned; null after the
		/// last one.
		/// </summary>
		public string GetContentString(ref long nPosition, ref int nLength, bool bWord)
		{
			long nPositionId;
			short nOffset;
			PositionHelper.SplitPosition(nPosition, out nPositionId, out nOffset);
			ImagePosition current = new ImagePosition(nPositionId);
			bool bStarted = nPosition == 0;
			foreach (ImagePoolItem item in _items)
			{
				for (int nColumn = 0; nColumn < 2; nColumn++)
				{
					if (!bStarted)
					{
						bStarted = item.ItemId == current.ItemId && nColumn == current.Column;
						if (!bStarted || nOffset > 0)
							continue;
					}
					string stText = GetPositionContent(item, nColumn);
					if (stText.Length == 0)
						continue;
					ImagePosition position = new ImagePosition();
					position.ItemId = item.ItemId;
					position.Column = nColumn;
					nPosition = PositionHelper.CombinePosition(position.PositionId, 0);
					nLength = stText.Length;
					return stText;
				}
			}
			return null;
		}

		/// <summary>
		/// Names the item and the column of a position, e.g. "Image 'logo', ID"; null when the item
		/// is gone.
		/// </summary>
		public string GetPositionText(long nPosition)
		{
			long nPositionId;
			short nOffset;
			PositionHelper.SplitPosition(nPosition, out nPositionId, out nOffset);
			ImagePosition position = new ImagePosition(nPositionId);
			IImagePoolItem item = GetImagePoolItemFromItemId(position.ItemId);
			return item == null ? null : string.Format("{0} '{1}', {2}", Strings.Image, item.ID, position.Column == 0 ? Strings.ID : Strings.File_Name);
		}

		private static string GetPositionContent(IImagePoolItem item, int nColumn)
		{
			if (nColumn == 0)
				return item.ID;
			int nPipeIndex = item.FileID.IndexOf('|');
			return nPipeIndex > 0 ? item.FileID.Substring(nPipeIndex + 1) : item.FileID;
		}
		#endregion

		#region IStandaloneObject, IManagedObject
		Guid IStandaloneObject.Namespace
		{
			get { return NamespaceGuid; }
		}

		bool IStandaloneObject.CheckName(string stName)
		{
			return IsIdentifier(stName);
		}

		IUniqueIdGenerator IStandaloneObject.UniqueIdGenerator
		{
			get { return null; }
		}

		bool IManagedObject.AcceptsTopLevel(int nProjectHandle)
		{
			return true;
		}

		int IManagedObject.CheckRelationships(IObject parentObject, IObject[] childObjects)
		{
			return Relationships.CheckRelationships(parentObject, childObjects);
		}
		#endregion
	}
}

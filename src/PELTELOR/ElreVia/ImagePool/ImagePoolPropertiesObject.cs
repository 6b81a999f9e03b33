using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Persisted settings of an image collection; each field carries its own storage version, so
	/// fields added later load with their declared default from data stored before that version.
	/// </summary>
	[TypeGuid("{A67E96C6-3FD3-4d25-A9FF-723C6B2F78CB}")]
	[StorageVersion("3.4.4.0")]
	public class ImagePoolPropertiesObject : GenericObject2, IImagePoolObjectProperty4
	{
		/// <summary>
		/// Specifies the default value for the DownloadOnlyUsed property. 
		/// </summary>
		public const Boolean DownloadOnlyUsedImagesDefault = false;

		/// <summary>
		/// Specifies the default value for the DownloadByVisu property.
		/// </summary>
		public const Boolean DownloadByVisuDefault = true;

		/// <summary>
		/// Downloads only used images ?
		/// </summary>
		[DefaultSerialization("DownloadOnlyUsedImages")]
		[DefaultDuplication(DuplicationMethod.Copy)]
		[StorageVersion("3.4.4.0")]
		[StorageDefaultValue(DownloadOnlyUsedImagesDefault)]
		private Boolean _bDownloadOnlyUsedImages = DownloadOnlyUsedImagesDefault;

		public Boolean DownloadOnlyUsedImages
		{
			get
			{
				return _bDownloadOnlyUsedImages;
			}
			set
			{
				_bDownloadOnlyUsedImages = value;
			}
		}

		/// <summary>
		/// Specifies the default value for the Internal property. 
		/// </summary>
		public const Boolean InternalDefault = false;

		/// <summary>
		/// Should the image pool only be used internally
		/// </summary>
		[DefaultSerialization("Internal")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		[StorageVersion("3.5.5.0")]
		[StorageDefaultValue(InternalDefault)]
		private Boolean _bInternal = InternalDefault;

		public Boolean Internal
		{
			get
			{
				return _bInternal;
			}
			set
			{
				_bInternal = value;
			}
		}

		/// <summary>
		/// Specifies the name of the TextList which is attached to the image pool.
		/// </summary>
		[DefaultSerialization("SymbolTextList")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		[StorageVersion("3.5.7.0")]
		[StorageDefaultValue((String)null)]
		private String _stSymbolTextList = null;

		public String SymbolTextList
		{
			get
			{
				return _stSymbolTextList;
			}
			set
			{
				_stSymbolTextList = value;
			}
		}

		/// <summary>
		/// Unlike DownloadOnlyUsedImages, duplication shares this value by reference rather than
		/// copying it.
		/// </summary>
		[DefaultSerialization("DownloadByVisu")]
		[DefaultDuplication(DuplicationMethod.Reference)]
		[StorageVersion("3.5.14.0")]
		[StorageDefaultValue(DownloadByVisuDefault)]
		private bool _downloadByVisu = DownloadByVisuDefault;

		public bool DownloadByVisu
		{
			get
			{
				return _downloadByVisu;
			}
			set
			{
				_downloadByVisu = value;
			}
		}

		public static Guid TypeGuid
		{
			get
			{
				// Reads the class's own TypeGuid attribute; Guid.Empty is returned only if that
				// attribute is removed.
				object[] attrs = typeof(ImagePoolPropertiesObject).GetCustomAttributes(typeof(TypeGuidAttribute), false);
				if (attrs != null && attrs.Length > 0)
					return ((TypeGuidAttribute)attrs[0]).Guid;
				return Guid.Empty;
			}
		}
	}
}

/*
 * A persistent image pool entry holds an ID, a file ID and a numeric item ID, serialized under the
 * names in the attributes, plus a lazily created IImageInfo. The image info is held only through a
 * WeakReference. It can be collected at any time and is then rebuilt through CreateImageInfo,
 * which needs ContainingMetaObject to be set first. Setting Image swaps in a raster wrapper, and
 * ResetImageInfo makes the next ImageInfo read reload from the pool.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
    [TypeGuid("{215B2719-0347-4e4d-BA85-8BCD66946F66}")]
    [StorageVersion("3.3.0.0")]
    public class ImagePoolItem : GenericObject2, IImagePoolItem3
    {
		[DefaultSerialization("BitmapID")]
        [StorageVersion("3.3.0.0")]
        [DefaultDuplication(DuplicationMethod.ValueCopy)]
        private String _stID = String.Empty;
		[DefaultSerialization("FileID")]
        [StorageVersion("3.3.0.0")]
        [DefaultDuplication(DuplicationMethod.ValueCopy)]
		private String _stFileID = String.Empty;
        /// <summary>
        /// The storage default of -1 matches the field initialiser used by the parameterless
        /// constructor.
        /// </summary>
        [DefaultSerialization("ItemID")]
        [StorageVersion("3.3.1.40-3.3.1.9999;3.4.0.0")]
        [StorageDefaultValue(-1)]
        [DefaultDuplication(DuplicationMethod.ValueCopy)]
        private int _itemId = -1;
		
        private WeakReference _weakRefImage = null;
        private IMetaObject _metaObject = null;

        public ImagePoolItem()
        {
        }

        public ImagePoolItem(int iID)
        {
            _itemId = iID;
        }

        #region IImagePoolItem3 Members
        public string ID
        {
            get
            {
                return _stID;
            }
            set
            {
                _stID = value;
            }
        }

	    public String FileID
		{
			get
			{
				return _stFileID;
			}
			set
			{
				_stFileID = value;
			}
		}

        // wraps ImageInfo
        public Image Image
        {
            get 
            {
                return ImageInfo.Image;
            }
            set
            {
                if (value == null)
                {
                    _weakRefImage = null;
                }
                else
                {
                    // This wrapper is only weakly referenced, so an image set here can be
                    // collected; the next read then reloads from the pool instead.
                    _weakRefImage = new WeakReference(new RasterBasedImageInfo(value));
                }
            }
        }

        public int ItemId
        {
            get
            {
                return _itemId;
            }
            internal set
            {
                _itemId = value;
            }
        }

        public IImageInfo ImageInfo
        {
            get
            {
                // Target can become null after any collection. Reading it once into a local keeps
                // the result stable for this call.
                IImageInfo imageInfo = _weakRefImage != null ? (IImageInfo)_weakRefImage.Target : null;
                if (imageInfo == null)
                {
                    imageInfo = CreateImageInfo();
                    _weakRefImage = new WeakReference(imageInfo);
                }

                return imageInfo;
            }
        }

        public IImageInfo CreateImageInfo()
        {
            // Dereferences _metaObject, so ContainingMetaObject must be assigned before the first
            // ImageInfo read.
            return ImagePoolUtilities.GetImageInfo(this, _metaObject.ProjectHandle, _metaObject.ObjectGuid);
        }

        public void ResetImageInfo()
        {
            _weakRefImage = null;
        }

        internal IMetaObject ContainingMetaObject
        {
            get { return _metaObject; }
            set { _metaObject = value; }
        }
        #endregion
    }
}

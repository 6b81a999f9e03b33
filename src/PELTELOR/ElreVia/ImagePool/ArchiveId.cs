using System;
using System.Linq;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Represents an id of an image pool archive item
    /// </summary>
    internal class ArchiveId
    {
        /// <summary>
        /// Constructs an archive id from a string.
        /// </summary>
        /// <param name="stId">The string id.</param>
        public ArchiveId(string stId)
        {
            if (stId == null)
            {
                throw new ArgumentNullException("stId");
            }
            _stId = stId;
            if (!Parse())
            {
                throw new ArgumentException("Invalid id for a image pool archive item", "stId");
            }
        }

        /// <summary>
        /// Constructs an archive id from separate values.
        /// </summary>
        /// <param name="gdImgPool">The guid of the image pool.</param>
        /// <param name="stPath">The path to the image.</param>
        /// <param name="stImageId">The id of the image object in the pool.</param>
        public ArchiveId(Guid gdImgPool, string stFileId, string stImageId, string stPath, bool bProjectRelative)
        {
			// Null values are rejected; empty strings are accepted.
			if(stFileId == null)
			{
				throw new ArgumentNullException("stFileId");
			}
			if (stPath == null)
            {
                throw new ArgumentNullException("stPath");
            }
            if (stImageId == null)
            {
                throw new ArgumentNullException("stImageId");
            }
            _gdImagePool = gdImgPool;
            _stPath = stPath;
			_stFileId = stFileId;
            _stImgId = stImageId;
            _bProjectRelative = bProjectRelative;
            FillId();
        }

        /// <summary>
        /// Gets the archive id in string for this instance.
        /// </summary>
        public string ArchiveIdString
        {
            get
            {
                return _stId;
            }
        }

		/// <summary>
		/// Gets the file id of the image.
		/// </summary>
		public string FileId
		{
			get
			{
				return _stFileId;
			}
		}

        /// <summary>
        /// Gets the image id of this instance.
        /// </summary>
        public string ImageId
        {
            get
            {
                return _stImgId;
            }
        }

        /// <summary>
        /// Gets the path to the image of this instance.
        /// </summary>
        public string Path
        {
            get
            {
                return _stPath;
            }
        }

        /// <summary>
        /// Gets the guid of the image pool of this instance.
        /// </summary>
        public Guid ObjectGuid
        {
            get
            {
                return _gdImagePool;
            }
        }

        public bool ProjectRelative
        {
            get
            {
                return _bProjectRelative;
            }
        }

        /// <summary>
        /// Generates an id in string for this isntacne.
        /// </summary>
		private void FillId()
        {
            string stImagePool = EscapeHelper.Escape(_gdImagePool.ToString(), '|');
			string stFileId = EscapeHelper.Escape(_stFileId, '|');
            string stImageId = EscapeHelper.Escape(_stImgId, '|');

            // Produces "pool|fileId|imageId|path|True". The pool, file id and image id are escaped
            // for '|', but the path is not, so Parse relies on the path holding no '|'.
            string stIdTmp = stImagePool + "|" + stFileId + "|" + stImageId + "|" + _stPath + "|" + _bProjectRelative.ToString();
            _stId = EscapeHelper.EscapePathChars(stIdTmp);
        }

        /// <summary>
        /// Fills the guid, image id and image path of this instance from a id string.
        /// </summary>
        /// <returns>True: successful operation. False: unsuccessful operation.</returns>
        private bool Parse()
        {
            // The whole string is unescaped before the split, and each field after it. A malformed
            // Guid or flag throws from new Guid or bool.Parse instead of returning false.
            string[] ids = EscapeHelper.Unescape(_stId).Split('|');
            if (ids.Length < 4)
            {
                return false;
            }

            _gdImagePool = new Guid(EscapeHelper.Unescape(ids[0]));
			_stFileId = EscapeHelper.Unescape(ids[1]);
            _stImgId = EscapeHelper.Unescape(ids[2]);
            _stPath = ids[3];

            // Ids with only four fields parse as not project-relative.
            if (ids.Length >= 5)
            {
                _bProjectRelative = bool.Parse(ids[4]);
            }
            
            return true;
        }

        private string _stPath;
        private string _stId;
		private string _stFileId;
        private string _stImgId;
        private Guid _gdImagePool;
        private bool _bProjectRelative;
    }
}

/*
 * Packs an item id and a column into one long PositionId, with the item id in bits 16 to 31 and
 * the column in bits 0 to 15, so item 3 and column 2 give 0x30002.
 */
namespace PELTELOR.ElreVia.ImagePool
{
    public class ImagePosition
	{
		public ImagePosition()
		{}
		public ImagePosition( long lPositionId )
		{
			_lPositionId = lPositionId;
		}

		public string Text
		{
            get { return _stText; }
            set { _stText = value; }
		}
		public long PositionId 
		{ 
			get { return _lPositionId; }
			set { _lPositionId = value; } 
		}
		public int ItemId
		{ 
			get { return (int)((_lPositionId & IDMASK) >> 16); }
			set { _lPositionId |= (value & COLUMNMASK) << 16; } 
		}
		public int Column
		{ 
			get { return (int)(_lPositionId & COLUMNMASK); }
			set { _lPositionId |= value & COLUMNMASK; } 
		}
		long _lPositionId;
        string _stText = string.Empty;
        const long IDMASK = 0xFFFF0000;
		const long COLUMNMASK = 0xFFFF;

	}
}

/*
 * Orders ImagePoolNode items for a chosen column. IsEmptyNode settles any pair involving empty
 * nodes first, and that result is returned unflipped. Column 0 compares numerically when IsNumber
 * applies and otherwise by ID string. Column 1 compares FileID, and any other index treats all
 * nodes as equal. For descending order the sign of a non-zero result is flipped.
 */
using System;
using System.Collections;

namespace PELTELOR.ElreVia.ImagePool
{
	internal class ImagePoolColumnComparer : IComparer
	{
		private int _iColumn = -1;
		private bool _bAscending = true;

        public ImagePoolColumnComparer(int iColumnIndex, bool bAscending)
        {
			_iColumn = iColumnIndex;
			_bAscending = bAscending;
        }

        public int Compare(Object o1, Object o2)
        {
            ImagePoolNode inode1 = (ImagePoolNode)o1;
            ImagePoolNode inode2 = (ImagePoolNode)o2;
            int result = 0;

            if (ImagePoolUtilities.IsEmptyNode(inode1, inode2, out result))
            {
                return result;
            }

			switch(_iColumn)
            {
				case 0:  //Name
                    if (!ImagePoolUtilities.IsNumber(inode1, inode2, out result))
                    {
                        result = inode1.ID.CompareTo(inode2.ID);
                    }
					break;
				case 1 : //Path
					result = inode1.FileID.CompareTo(inode2.FileID);
					break;
			}
					
			if(result == 0)
			{
				return result;
			}
			
			// Descending order maps any negative result to 1 and any positive one to -1; a
			// CompareTo result of -3 becomes 1.
			if(_bAscending == false && result < 0)
			{
                result = 1;
			}
			else if(_bAscending == false && result > 0)
			{
                result = -1;
			}
			return result;
        }
    }
}

using System;
using System.Collections;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Default pool order: empty nodes last as decided by IsEmptyNode, then numeric comparison
	/// when both IDs qualify, else culture-sensitive string order of ID.
	/// </summary>
	internal class ImagePoolComparer : IComparer
	{
        public int Compare(Object o1, Object o2)
        {
            ImagePoolNode inode1 = (ImagePoolNode)o1;
            ImagePoolNode inode2 = (ImagePoolNode)o2;
            int result = 0;
  
            if (ImagePoolUtilities.IsEmptyNode(inode1, inode2, out result))
            {
                return result;
            }
                        
            if (!ImagePoolUtilities.IsNumber(inode1, inode2, out result))
            {
                result = inode1.ID.CompareTo(inode2.ID);
            }
			return result;
        }

    }
}

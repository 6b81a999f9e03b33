/*
 * Wraps one ArrayList in a storable object so that a list of items is serialized under the key
 * "ImagePool". Count, Add, Remove and the indexer all forward to that list, and the ImagePool
 * property reads or replaces it whole.
 */
using System;
using System.Collections;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Serializable version of ArrayList.
	/// </summary>
	[TypeGuid("{AF560E35-6202-4E05-A2D8-A91DA338515C}")]
    [StorageVersion("3.3.0.0")]
	public class ArchivableArrayList : GenericObject2 
	{
		#region Construction
		public ArchivableArrayList()  
		{ 
			_imagePool = new ArrayList();	
		}
		#endregion

		#region Member functions
		/// <summary>
		/// Assigning a new list here changes what every other member works on, because none of them
		/// keep a list of their own.
		/// </summary>
		public ArrayList ImagePool { get{ return( _imagePool ); } set{ _imagePool = value; } }
		public int Count{ get{ return( _imagePool.Count ); } }
		public void Add(object obj){ _imagePool.Add(obj); }
		public void Remove(object obj){ _imagePool.Remove(obj); }
		public object this[int nIndex]{ get{ return _imagePool[nIndex];} set{ _imagePool[nIndex] = value;}}
		#endregion

		#region Member variables
		[DefaultSerialization("ImagePool"), DefaultDuplication(DuplicationMethod.SkipCreation), StorageVersion("3.3.0.0")]
		private ArrayList _imagePool;
		#endregion
	}
}

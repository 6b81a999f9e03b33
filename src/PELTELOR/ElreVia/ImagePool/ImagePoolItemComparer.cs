/*
 * Orders image pool items for sorting. Each item is wrapped together with its resolved file
 * reference, a lower-case extension key and its position in the source list.
 * ImagePoolItemComparer359 compares items by extension key and then by relative path.
 * ImagePoolItemComparer adds the list position as a final tiebreak.
 */
using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.External;

namespace PELTELOR.ElreVia.ImagePool
{
	internal sealed class ImagePoolItemAndFileReferenceWrapper
	{
		private readonly IImagePoolItem _imagePoolItem;
		private readonly IFileReference _fileReference;
		private readonly string _stFileSuffix;
		private readonly int _indexInList;

		internal ImagePoolItemAndFileReferenceWrapper (IImagePoolItem imagePoolItem, Core.Objects.IMetaObject metaObject, int indexInList)
		{
			_imagePoolItem = imagePoolItem;
			// The file reference is resolved from the owning object's project handle and guid and
			// may be null, in which case the path used below stays empty.
			_fileReference =  ImagePoolUtilities.GetFileReferenceByItem (imagePoolItem, metaObject.ProjectHandle, metaObject.ObjectGuid);
			_indexInList = indexInList;
			string stRelativePath = string.Empty;
			if (_fileReference != null)
			{
				stRelativePath = _fileReference.RelativePath.ToLowerInvariant();
			}
			// The suffix is everything from the last dot on, so "Images/Logo.SVG" gives ".svg";
			// with no dot the suffix field keeps its default null.
			int iFileIndex = stRelativePath.LastIndexOf (".");
			if (0 <= iFileIndex)
			{
				_stFileSuffix = stRelativePath.Substring (iFileIndex);
				// When the version flag is set, SVG files are split by profile into ".svgTiny" or
				// ".svgFull", so the two profiles sort as separate groups.
				if (".svg" == _stFileSuffix &&
					CompilerVersions.GE_V35_9)
				{
					string stSVGSubstring = string.Empty;
					// If deriving the profile throws, the substring stays empty and the suffix
					// remains plain ".svg".
					try
					{
						stSVGSubstring = (Rendering.SVGProfileType.SVGTiny == SVGFileInfoCache.Singleton.DeriveSVGProfileType (_fileReference)) ? "Tiny" : "Full";
					}
					catch
					{
					}
					_stFileSuffix = _stFileSuffix + stSVGSubstring;
				}
			}
		}

		internal IImagePoolItem ImagePoolItem
		{
			get { return _imagePoolItem; }
		}

		internal IFileReference FileReference
		{
			get { return _fileReference; }
		}

		internal string FileSuffix
		{
			get { return _stFileSuffix; }
		}

		internal int IndexInList
		{
			get { return _indexInList; }
		}
	}

	internal class ImagePoolItemComparer359: IComparer<ImagePoolItemAndFileReferenceWrapper>
	{
		internal ImagePoolItemComparer359 ()
		{
		}

		private string GetComparableStringRepresentation (ImagePoolItemAndFileReferenceWrapper imagePoolItemAndFileReferenceWrapper)
		{
			Core.External.IFileReference reference = imagePoolItemAndFileReferenceWrapper.FileReference;
			string stReference = string.Empty;
			if (reference != null)
			{
				stReference = reference.RelativePath;
			}
			// Prefixing the suffix groups items by file type before path; a null suffix
			// concatenates as nothing, leaving just the path.
			stReference = imagePoolItemAndFileReferenceWrapper.FileSuffix + stReference;
			return stReference;
		}

		#region IComparer<ImagePoolItemAndFileReferenceWrapper> Member

		public virtual int Compare(ImagePoolItemAndFileReferenceWrapper x, ImagePoolItemAndFileReferenceWrapper y)
		{
			string stXComparer = GetComparableStringRepresentation (x);
			string stYComparer = GetComparableStringRepresentation (y);

			return stXComparer.CompareTo (stYComparer);
		}

		#endregion
	}

	internal class ImagePoolItemComparer : ImagePoolItemComparer359
	{
		public override int Compare(ImagePoolItemAndFileReferenceWrapper x, ImagePoolItemAndFileReferenceWrapper y)
		{
			int iCompared = base.Compare(x, y);
			if (iCompared != 0)
			{
				return iCompared;
			}
			// Items with identical suffix and path fall back to their original list order, which
			// gives a deterministic result even though List.Sort is not stable.
			return x.IndexInList - y.IndexInList;
		}
	}
}

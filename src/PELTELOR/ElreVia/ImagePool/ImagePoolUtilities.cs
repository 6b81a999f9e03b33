using System;
using System.Drawing;
using System.IO;
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.External;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.ImagePool.SVG;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Helpers of the image pool: file references of items, their images, and the settings that
	/// decide where pools stand and how images are stored.
	/// </summary>
	internal static class ImagePoolUtilities
	{
		private static readonly string[] s_imageExtensions = { ".bmp", ".png", ".jpg", ".jpeg", ".gif", ".tif", ".tiff", ".ico", ".svg" };
		private static FileReferenceCache s_fileReferenceCache;

		private static FileReferenceCache FileReferenceCache
		{
			get { return s_fileReferenceCache ?? (s_fileReferenceCache = new FileReferenceCache()); }
		}

		/// <summary>
		/// A new linked reference to the file, or null when the file is not found.
		/// </summary>
		internal static IFileReference GetFileReferenceByPath(string stPath, int nProjectHandle, Guid objectGuid)
		{
			return APEnvironment.Engine.FileReferenceManager.CreateExternalFile(stPath, nProjectHandle, objectGuid);
		}

		/// <summary>
		/// The reference a FileID names, or null when the project does not know it and its file is
		/// not found; references are cached per project and object.
		/// </summary>
		internal static IFileReference GetFileReferenceById(string stFileId, int nProjectHandle, Guid objectGuid)
		{
			if (string.IsNullOrEmpty(stFileId))
				return null;
			IFileReference fileReference = FileReferenceCache.TryGet(stFileId, nProjectHandle, objectGuid);
			if (fileReference == null)
			{
				fileReference = APEnvironment.Engine.FileReferenceManager.GetExternalFile(stFileId, nProjectHandle, false);
				if (fileReference != null)
					FileReferenceCache.Set(stFileId, nProjectHandle, objectGuid, fileReference);
			}
			return fileReference;
		}

		internal static IFileReference GetFileReferenceByItem(IImagePoolItem item, int nProjectHandle, Guid objectGuid)
		{
			return GetFileReferenceById(item.FileID, nProjectHandle, objectGuid);
		}

		/// <summary>
		/// The item's image: an SVG file gives <see cref="SVGBasedImageInfo"/>, another readable
		/// file <see cref="RasterBasedImageInfo"/>, and anything else <see cref="ErrorImageInfo"/>
		/// with the reason.
		/// </summary>
		internal static IImageInfo GetImageInfo(IImagePoolItem item, int nProjectHandle, Guid objectGuid)
		{
			try
			{
				IFileReference fileReference = GetFileReferenceByItem(item, nProjectHandle, objectGuid);
				byte[] data = fileReference != null ? fileReference.GetPhysicalData() : null;
				if (data == null)
					return new ErrorImageInfo(new FileNotFoundException("The image file '" + item.FileID.Substring(item.FileID.IndexOf('|') + 1) + "' of '" + item.ID + "' was not found."));
				if (fileReference.RelativePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
					return new SVGBasedImageInfo(SVGRendererFactory.Factory.Create(new MemoryStream(data)));
				return new RasterBasedImageInfo(Image.FromStream(new MemoryStream(data)));
			}
			catch (Exception ex)
			{
				return new ErrorImageInfo(ex);
			}
		}

		internal static bool HasImageExtension(string stPath)
		{
			return Array.IndexOf(s_imageExtensions, Path.GetExtension(stPath).ToLowerInvariant()) >= 0;
		}

		/// <summary>
		/// A file dialog filter of the image formats that the object's target converts, or null
		/// when the target names none.
		/// </summary>
		internal static string FindTargetImageFilter(int nProjectHandle, Guid objectGuid)
		{
			string stFormats = LocalTargetSettings.ImageFormatsToConvert.GetValue(nProjectHandle, objectGuid);
			if (string.IsNullOrEmpty(stFormats))
				return null;
			string stPatterns = "*." + string.Join(";*.", stFormats.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
			return string.Format("{0} ({1})|{1}", Strings.Image, stPatterns);
		}

		internal static void CopyStream(Stream input, Stream output)
		{
			input.CopyTo(output);
		}

		internal static bool IsStringANumber(string st)
		{
			int nValue;
			return int.TryParse(st, out nValue);
		}

		/// <summary>
		/// When both IDs are numbers, they are compared as numbers.
		/// </summary>
		internal static bool IsNumber(ImagePoolNode node1, ImagePoolNode node2, out int nResult)
		{
			int n1, n2;
			if (int.TryParse(node1.ID, out n1) && int.TryParse(node2.ID, out n2))
			{
				nResult = n1.CompareTo(n2);
				return true;
			}
			nResult = 0;
			return false;
		}

		internal static bool IsEmptyNode(ImagePoolNode node1, ImagePoolNode node2, out int nResult)
		{
			return ImagePoolComparerIndexMapping.IsEmptyNode(node1, node2, out nResult);
		}

		internal static bool IsInLibrary(int nProjectHandle)
		{
			IProject project = APEnvironment.Engine.Projects.GetProjectByHandle(nProjectHandle);
			return project != null && project.Library;
		}

		/// <summary>
		/// The application that the object stands in, or Guid.Empty.
		/// </summary>
		internal static Guid GetApplicationGuid(int nProjectHandle, Guid objectGuid)
		{
			for (Guid guid = objectGuid; guid != Guid.Empty; )
			{
				IMetaObjectStub mos = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guid);
				if (typeof(IApplicationObject).IsAssignableFrom(mos.ObjectType))
					return guid;
				guid = mos.ParentObjectGuid;
			}
			return Guid.Empty;
		}

		/// <summary>
		/// True where the environment has no project-level (POU) pool objects, so that pools are
		/// application specific.
		/// </summary>
		internal static bool NoPoolObjects
		{
			get
			{
				IFeatureSettingsManager mgr = APEnvironment.FeatureSettingsMgrOrNull;
				return mgr != null && mgr.GetFeatureSettingValue("object-pool", "no-pool-objects", false);
			}
		}

		internal static bool GetNoPoolObjectsProjectSpecific(int nProjectHandle, bool bDefault)
		{
			return APEnvironment.ObjectMgr.ExistsProject(nProjectHandle) ? NoPoolObjects : bDefault;
		}

		/// <summary>
		/// True when the target setting imagepool\rlecompression is on for the pool's device.
		/// </summary>
		internal static bool RLECompression(IMetaObject metaObject)
		{
			bool bValue;
			return metaObject != null
				&& bool.TryParse(LocalTargetSettings.RLECompression.GetValue(metaObject.ProjectHandle, metaObject.ObjectGuid), out bValue)
				&& bValue;
		}

		/// <summary>
		/// A project saved as a library keeps its images: every linked image of its pools whose file
		/// is found is embedded.
		/// </summary>
		internal static void ProjectBecameLibrary(int nProjectHandle)
		{
			foreach (Guid guid in APEnvironment.ObjectMgr.GetAllObjects(nProjectHandle))
			{
				// Embedding replaces the link objects of the references, so some listed objects are gone.
				IImagePoolObject pool = APEnvironment.ObjectMgr.ExistsObject(nProjectHandle, guid) ? APEnvironment.ObjectMgr.GetObjectToRead(nProjectHandle, guid).Object as IImagePoolObject : null;
				if (pool == null)
					continue;
				for (int i = 0; i < pool.Count; i++)
				{
					IFileReference fileReference = GetFileReferenceById(pool[i].FileID, nProjectHandle, guid);
					if (fileReference != null && !fileReference.Embedded && fileReference.GetAbsolutePath(true) != null)
						fileReference.Embedded = true;
				}
			}
		}
	}
}

/*
 * Gives typed, static access to localized texts: each property looks up a resource entry named
 * like the property, through one ResourceManager that is created on first use and kept for all
 * later reads. Nothing is cached per text, so every read asks the resource manager again.
 */
namespace PELTELOR.ElreVia.ImagePool
{
	using System.Resources;

	/// <summary>
	/// Typed access to the texts in Strings.resx.
	/// </summary>
	internal class Strings
	{
		/// <summary>
		/// Null until the first read of ResourceManager; then it holds the single instance that
		/// every accessor shares.
		/// </summary>
		private static ResourceManager s_resourceManager;

		/// <summary>
		/// The resource manager that reads Strings.resx.
		/// </summary>
		internal static ResourceManager ResourceManager
		{
			get
			{
				// ResourceManager(Type) takes the type's full name,
				// PELTELOR.ElreVia.ImagePool.Strings, as the resource base name and looks in that
				// type's assembly, so moving or renaming the class breaks every lookup unless the
				// embedded resource follows.
				if (s_resourceManager == null)
					s_resourceManager = new ResourceManager(typeof(Strings));
				return s_resourceManager;
			}
		}

		internal static string ArchiveImages_AddingFaild
		{
			// The lookup uses only the quoted key, which must match the entry name in the resource
			// file exactly; renaming the property alone changes nothing.
			get { return ResourceManager.GetString("ArchiveImages_AddingFaild"); }
		}

		internal static string ArchiveImages_Description
		{
			get { return ResourceManager.GetString("ArchiveImages_Description"); }
		}

		internal static string ArchiveImages_FileReferenceNotFound
		{
			get { return ResourceManager.GetString("ArchiveImages_FileReferenceNotFound"); }
		}

		internal static string ArchiveImages_Name
		{
			// Read anew by SaveArchiveMessageCategory.Text each time, so the category name follows
			// the UI culture current at that moment.
			get { return ResourceManager.GetString("ArchiveImages_Name"); }
		}

		internal static string ArchiveImages_SavingFailed
		{
			get { return ResourceManager.GetString("ArchiveImages_SavingFailed"); }
		}

		internal static string CannotRemoveGlobalImagePoolObject
		{
			get { return ResourceManager.GetString("CannotRemoveGlobalImagePoolObject"); }
		}

		internal static string Err_NotifyHandlerIsNotNotifyHandler3
		{
			get { return ResourceManager.GetString("Err_NotifyHandlerIsNotNotifyHandler3"); }
		}

		internal static string ExtractArchiveExceptionHint
		{
			get { return ResourceManager.GetString("ExtractArchiveExceptionHint"); }
		}

		internal static string ExtractArchiveExceptionOcurred
		{
			get { return ResourceManager.GetString("ExtractArchiveExceptionOcurred"); }
		}

		internal static string FileNameContainsVerticalBar
		{
			get { return ResourceManager.GetString("FileNameContainsVerticalBar"); }
		}

		internal static string File_Name
		{
			// Named by GetPositionText for column 1 of a find position, the part of the FileID
			// after its '|'.
			get { return ResourceManager.GetString("File_Name"); }
		}

		internal static string GlobalBitmapPoolObject_Name
		{
			get { return ResourceManager.GetString("GlobalBitmapPoolObject_Name"); }
		}

		internal static string GlobalImagePoolNotAvailable
		{
			get { return ResourceManager.GetString("GlobalImagePoolNotAvailable"); }
		}

		internal static string GlobalImagePoolObject_Description
		{
			get { return ResourceManager.GetString("GlobalImagePoolObject_Description"); }
		}

		internal static string GlobalImagePoolObject_Name
		{
			get { return ResourceManager.GetString("GlobalImagePoolObject_Name"); }
		}

		internal static string ID
		{
			// Named by GetPositionText for column 0, the item's ID.
			get { return ResourceManager.GetString("ID"); }
		}

		internal static string IDContainsPoint
		{
			get { return ResourceManager.GetString("IDContainsPoint"); }
		}

		internal static string Image
		{
			// Both the first word of a find position text and the label of FindTargetImageFilter's
			// filter; with formats "png; bmp" that filter is "<this text>
			// (*.png;*.bmp)|*.png;*.bmp".
			get { return ResourceManager.GetString("Image"); }
		}

		internal static string ImageIDNotFound
		{
			get { return ResourceManager.GetString("ImageIDNotFound"); }
		}

		internal static string ImageIDNoIdentifier
		{
			// GenerateLanguageModel passes it to string.Format with the item's ID as the sole
			// argument, so the text may use {0}, but any higher placeholder throws
			// FormatException.
			get { return ResourceManager.GetString("ImageIDNoIdentifier"); }
		}

		internal static string ImageLinkInLibrary_ErrorProviderText
		{
			get { return ResourceManager.GetString("ImageLinkInLibrary_ErrorProviderText"); }
		}

		internal static string ImageLinkInLibrary_Tooltip
		{
			get { return ResourceManager.GetString("ImageLinkInLibrary_Tooltip"); }
		}

		internal static string ImagePoolBase_Name
		{
			get { return ResourceManager.GetString("ImagePoolBase_Name"); }
		}

		internal static string ImagePoolFeatureSettingProvider_Description
		{
			get { return ResourceManager.GetString("ImagePoolFeatureSettingProvider_Description"); }
		}

		internal static string ImagePoolFeatureSettingProvider_Name
		{
			get { return ResourceManager.GetString("ImagePoolFeatureSettingProvider_Name"); }
		}

		internal static string ImagePoolFileFilter
		{
			get { return ResourceManager.GetString("ImagePoolFileFilter"); }
		}

		internal static string ImagePoolPropertyControlFactory_Description
		{
			get { return ResourceManager.GetString("ImagePoolPropertyControlFactory_Description"); }
		}

		internal static string ImagePoolPropertyControlFactory_Name
		{
			get { return ResourceManager.GetString("ImagePoolPropertyControlFactory_Name"); }
		}

		internal static string ImageSystemFolder_Description
		{
			get { return ResourceManager.GetString("ImageSystemFolder_Description"); }
		}

		internal static string ImageSystemFolder_Name
		{
			get { return ResourceManager.GetString("ImageSystemFolder_Name"); }
		}

		internal static string ImagesSelectionVerificationHook
		{
			get { return ResourceManager.GetString("ImagesSelectionVerificationHook"); }
		}

		internal static string InsertImageCommand_Description
		{
			get { return ResourceManager.GetString("InsertImageCommand_Description"); }
		}

		internal static string InsertImageCommand_Name
		{
			get { return ResourceManager.GetString("InsertImageCommand_Name"); }
		}

		internal static string LinkType
		{
			get { return ResourceManager.GetString("LinkType"); }
		}

		internal static string Link_Embed
		{
			get { return ResourceManager.GetString("Link_Embed"); }
		}

		internal static string Link_Embed_Link
		{
			get { return ResourceManager.GetString("Link_Embed_Link"); }
		}

		internal static string Link_Link
		{
			get { return ResourceManager.GetString("Link_Link"); }
		}

		internal static string SvgRendererDllNotAvailable
		{
			get { return ResourceManager.GetString("SvgRendererDllNotAvailable"); }
		}

		internal static string VisualCreateGlobalImagePool_Description
		{
			get { return ResourceManager.GetString("VisualCreateGlobalImagePool_Description"); }
		}

		internal static string VisualCreateGlobalImagePool_Name
		{
			// Like every accessor here, GetString uses the current UI culture with fallback
			// through its parent cultures, and returns null when no culture in that chain has the
			// entry.
			get { return ResourceManager.GetString("VisualCreateGlobalImagePool_Name"); }
		}
	}
}

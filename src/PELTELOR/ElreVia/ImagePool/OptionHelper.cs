/*
 * Static accessors for image pool settings, kept under one sub key in the user option root and,
 * for the global image path, also in the project root. Both mode enums are stored as the integers
 * 0, 1 and 2 and mapped back on read; a missing, wrongly typed or unknown value falls back to the
 * default. The flags read as false and the column widths as null when unset.
 * InitUserGlobalVisuImageFilePath merges the user and project path lists into the directory list
 * for the visual bitmap folder.
 */
using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.External;

namespace PELTELOR.ElreVia.ImagePool
{
	internal abstract class OptionHelper
	{
		#region Key, Root
		private const string SUB_KEY = "{246001F4-279D-43AC-B241-948EB31120E1}";
        private static readonly Guid VISUAL_BITMAP_SYSTEM_FOLDER_GUID = new Guid("{5CE3DA45-DB07-42e7-A21C-A00FFF4ED8F6}");

		private static readonly string COLUMN_WIDTHS = "ColumnWidths";
        private static readonly string LAST_REFERENCE_MODE = "LastReferenceMode";

		private static readonly string LAST_AUTO_UPDATE_MODE = "LastAutoUpdateMode";

		private const string IMAGES_WITHOUT_PATH = "ImagesWithoutPath";

		private const string IMAGE_DITHERING = "ImageDithering";
		private const string GLOBAL_VISU_IMAGE_FILE_PATH = "GlobalVisuImageFilePath";

		/// <summary>
		/// Only the global image file path is read from the project root; every other setting lives
		/// under the user root.
		/// </summary>
		private static IOptionKey OptionKey
		{
			get
			{
				return APEnvironment.OptionStorage.GetRootKey(OptionRoot.Project).CreateSubKey(SUB_KEY);
			}
		}
		private static IOptionKey OptionKeyUser
		{
			get
			{
				return APEnvironment.OptionStorage.GetRootKey(OptionRoot.User).CreateSubKey(SUB_KEY);
			}
		}

		#endregion Key, Root

		#region Properties
		/// <summary>
		/// letzte Inkapselungsart (nur lokal)
		/// </summary>
		public static ReferenceMode LastReferenceMode
		{
			get
			{
                // A missing or non-Int32 value gives Link, as do stored values other than 1 and 2.
                if (OptionKeyUser.HasValue(OptionHelper.LAST_REFERENCE_MODE, typeof(Int32)))
				{
                    switch ((int)OptionKeyUser[OptionHelper.LAST_REFERENCE_MODE])
					{
                        case 1:
                            return ReferenceMode.LinkAndEmbed;
                        case 2:
                            return ReferenceMode.Embed;
                        default:
                            return ReferenceMode.Link;
					}
				}
				return ReferenceMode.Link;
			}
			set
			{
				// Link and any enum value not listed are stored as 0; for example, Embed is
				// written as 2 and read back as Embed.
				int nRefMode = 0;
				switch (value)
				{
                    case ReferenceMode.LinkAndEmbed:
                        nRefMode = 1;
                        break;
                    case ReferenceMode.Embed:
                        nRefMode = 2;
                        break;
				}
                OptionKeyUser[OptionHelper.LAST_REFERENCE_MODE] = nRefMode;
			}
		}
		/// <summary>
		/// letzter Aktualisierungsmodus (nur lokal)
		/// </summary>
		public static AutoUpdateMode LastAutoUpdateMode
		{
			get
			{
				if (OptionKeyUser.HasValue(OptionHelper.LAST_AUTO_UPDATE_MODE, typeof(Int32)))
				{
					switch ((int)OptionKeyUser[OptionHelper.LAST_AUTO_UPDATE_MODE])
					{
						case 1:
							return AutoUpdateMode.Always;
						case 2:
							return AutoUpdateMode.Never;
						default:
							return AutoUpdateMode.Ask;
					}
				}
				return AutoUpdateMode.Ask;
			}
			set
			{
				// Ask and any unlisted value are stored as 0, which the getter maps back to Ask.
				int nUpdMode = 0;
				switch (value)
				{
					case AutoUpdateMode.Always:
						nUpdMode = 1;
						break;
					case AutoUpdateMode.Never:
						nUpdMode = 2;
						break;
				}
                OptionKeyUser[OptionHelper.LAST_AUTO_UPDATE_MODE] = nUpdMode;
			}
		}
		/// <summary>
		/// letzte Listendarstellung (nur lokal)
		/// </summary>
		public static int[] ColumnWidths
		{
			get
			{
                // Null tells the caller that no widths have been saved yet.
                if (OptionKeyUser.HasValue(OptionHelper.COLUMN_WIDTHS, typeof(int[])))
                    return (int[])OptionKeyUser[OptionHelper.COLUMN_WIDTHS];
				return null;
			}
			set
			{
                OptionKeyUser[OptionHelper.COLUMN_WIDTHS] = value;
			}
		}

        public static void InitUserGlobalVisuImageFilePath()
        {
            IDirectoryList visuBmpDirList = APEnvironment.Engine.FileReferenceManager.GetDirectoryList(VISUAL_BITMAP_SYSTEM_FOLDER_GUID);
            // Without a directory list for the visual bitmap folder, the method does nothing.
            if (visuBmpDirList != null)
            {
                // Any exception from reading the options or updating the list is swallowed, and
                // the method returns without reporting it.
                try
                {
                    string strUser = String.Empty;
                    string strProject = String.Empty;

                    // get user settings
                    if (OptionKeyUser.HasValue(GLOBAL_VISU_IMAGE_FILE_PATH, typeof(String)))
                    {
                        strUser = (String)OptionKeyUser[GLOBAL_VISU_IMAGE_FILE_PATH];
                    }
                    if (OptionKey.HasValue(GLOBAL_VISU_IMAGE_FILE_PATH, typeof(String)))
                    {
                        strProject = (String)OptionKey[GLOBAL_VISU_IMAGE_FILE_PATH];
                    }

                    // For example, user "a;" and project "b" give "a;;b", which the split and join
                    // reduce to "a;b"; with only the project path "b", the leading separator is
                    // dropped and "b" results.
                    string strTotal = strUser + ";" + strProject;
                    if (String.IsNullOrEmpty(strUser) && String.IsNullOrEmpty(strProject))
                    {
                        // When neither root holds a path, the list falls back to the current
                        // directory.
                        strTotal = ".\\";
                    }

                    // split and add missing ";"
                    string[] arrPaths = strTotal.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string join = String.Join(";", arrPaths);

                    // The list is assigned only when the joined string differs, so an unchanged
                    // path leaves it untouched.
                    if (!visuBmpDirList.DirectoriesString.Equals(join))
                    {
                        visuBmpDirList.DirectoriesString = join;                        
                    }
                }
                catch
                {
                }
            }
        }

		public static bool ImagesWithoutPath
		{
			// A missing or non-bool value reads as false; ImageDithering follows the same rule.
			get { return OptionKeyUser.HasValue(IMAGES_WITHOUT_PATH, typeof(bool)) && (bool)OptionKeyUser[IMAGES_WITHOUT_PATH]; }
			set { OptionKeyUser[IMAGES_WITHOUT_PATH] = value; }
		}

		public static bool ImageDithering
		{
			get { return OptionKeyUser.HasValue(IMAGE_DITHERING, typeof(bool)) && (bool)OptionKeyUser[IMAGE_DITHERING]; }
			set { OptionKeyUser[IMAGE_DITHERING] = value; }
		}
		#endregion Properties
	}
}

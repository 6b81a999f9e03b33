/*
 * Supplies image-pool helpers: static accessors that fetch three registered target settings by
 * path from the provider on every read, an external-access class that fills an item's image unless
 * the item is an IImagePoolItem3, and string checks for identifier text. Nothing here keeps state
 * between calls.
 */
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.TargetSettings;
using System;
using System.Diagnostics;

namespace PELTELOR.ElreVia.ImagePool{
	#region LocalTargetSettings...
	[TypeGuid("{E8EE71A4-2E4C-4985-94EB-80126DF7D21E}")]
	class LocalTargetSettings : ITargetSettingsUser{
		internal static IRegisteredTargetSetting SupportedByDevice => APEnvironment.TargetSettingsProvider.GetSetting("imagepool\\supportedbydevice");
		internal static IRegisteredTargetSetting RLECompression => APEnvironment.TargetSettingsProvider.GetSetting("imagepool\\rlecompression");
		internal static IRegisteredTargetSetting ImageFormatsToConvert => APEnvironment.TargetSettingsProvider.GetSetting("visualization\\TargetConstraints\\ImageFormatsToConvert");
	}
	#endregion

	#region ImagePoolUtilitiesExternAccess...
	[TypeGuid("{C6458530-2590-43FA-9582-B2E314A2C9AC}")]	
	public class ImagePoolUtilitiesExternAccess : IImagePoolUtilities{
		public ImagePoolUtilitiesExternAccess(){
		}

		public void SetImageInImagePoolItem(IImagePoolItem item, int nProjectHandle, Guid objectGuid){
			// Items of this type are left untouched; only other items get their Image replaced
			// from the looked-up image info.
			if(item is IImagePoolItem3){
				return;
			}

			IImageInfo imageInfo = ImagePoolUtilities.GetImageInfo(item, nProjectHandle, objectGuid);
			item.Image = imageInfo.Image;
		}
	}
	#endregion

	#region Utilities
	public static class Utilities{
		public static bool CheckIdentifier(string stText){
			IScanner pScanner = APEnvironment.LanguageModelMgr.CreateScanner(stText, true, true, true, true);
			Debug.Assert(pScanner != null);
			IToken pToken;
			// The text counts as an identifier only when Match returns a value above zero.
			return pScanner.Match(TokenType.Identifier, true, out pToken) > 0;
		
		}

		public static bool CheckBacktickIdentifier(string stText){
			// Returns true only when the text holds no backtick; a null string throws from
			// Contains.
			return !(stText.Contains("`"));
		}
	}

	#endregion
}

/*
 * Declares the on/off feature setting with id "image-pool", grouped under the GUID in
 * GUID_OBJECTTYPESGROUPPROVIDER and off unless enabled.
 */
using System;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
	[TypeGuid("{95CA6BFE-395C-4290-9064-87B31B1C4474}")]
	public class ImagePoolFeatureSettingProvider : IFeatureSettingProvider
	{
		private static readonly Guid GUID_OBJECTTYPESGROUPPROVIDER = new Guid("{9F8DD862-5ACD-45e3-BC9E-44A56F3A2C2B}");

		public string Id
		{
			get { return "image-pool"; }
		}
		public Guid GroupProvider
		{
			get { return GUID_OBJECTTYPESGROUPPROVIDER; }
		}
		public string Name
		{
			get { return Strings.ImagePoolFeatureSettingProvider_Name; }
		}
		public string Description
		{
			get { return Strings.ImagePoolFeatureSettingProvider_Description; }
		}
		public bool DefaultValue
		{
			get { return false; }
		}
		public FeatureSettingAccess Access
		{
			get { return FeatureSettingAccess.Normal; }
		}

		/// <summary>
		/// Passes the requested value through unchanged, so every set is accepted as given, and
		/// HookGet likewise returns the stored value unmodified.
		/// </summary>
		public bool HookBeforeSet(bool bValue)
		{
			return bValue;
		}
		public void HookAfterSet(bool bValue)
		{
			// default does nothing
		}
		public bool HookGet(bool bValue)
		{
			return bValue;
		}
	}
}

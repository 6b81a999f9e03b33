using System;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.ImagePool
{
	#region ImagePoolPropertiesEditorViewFactory
	/// <summary>
	/// Supplies the settings page for image collection objects.
	/// </summary>
	[TypeGuid("{1DE6F619-1838-43a1-A6A5-7C1139246850}")]
	public class ImagePoolPropertiesEditorViewFactory : IPropertiesEditorViewFactory
	{
		#region IPropertiesEditorViewFactory Members

		/// <summary>
		/// The stub is ignored, so every call returns a fresh, unbound control.
		/// </summary>
		public IPropertiesEditorView Create(IMetaObjectStub mos)
		{
			ImagePoolPropertiesControl control = new ImagePoolPropertiesControl();
			return control;
		}

		#endregion

		/// <summary>
		/// displayed name in chooser
		/// </summary>
		public String Name
		{
			get
			{
				return Strings.ImagePoolPropertyControlFactory_Name;
			}
		}

		/// <summary>
		/// Additional information which will be displayed in the Chooser's description area 
		/// when this editor factory is selected.
		/// </summary>
		public String Description
		{
			get
			{
				return Strings.ImagePoolPropertyControlFactory_Description;
			}
		}

		/// <summary>
		/// Small icon shown in Chooser 
		/// </summary>
		public System.Drawing.Icon SmallIcon
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolSmall.ico");
			}
		}

		/// <summary>
		/// Large icon shown in Chooser 
		/// </summary>
		public System.Drawing.Icon LargeIcon
		{
			get
			{
				return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolLarge.ico");
			}
		}

		/// <summary>
		/// Accepts any type implementing IImagePoolObject, whatever the embedded types; a null type
		/// is rejected instead of throwing.
		/// </summary>
		public bool AcceptsObjectType(Type objectType, Type[] embeddedObjectTypes)
		{
			return objectType != null && typeof(IImagePoolObject).IsAssignableFrom(objectType);
		}
	}
	#endregion
}

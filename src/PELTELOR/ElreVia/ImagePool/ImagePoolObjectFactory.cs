/*
 * Factory that lets the host create image pool objects. It takes the display name and description
 * from the string resources and the icons from embedded files, and picks the object class from the
 * first batch argument. It allows insertion only when the image-pool feature is enabled and the
 * parent is an application object or absent. After creating an unmarked pool, it loads the
 * CmpBitmapPool placeholder library into the owning application.
 */
using PELTELOR.ElreVia.ApplicationObject;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Objects;
using PELTELOR.ElreVia.Core.Options;
using PELTELOR.ElreVia.ImagePool;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace PELTELOR.ElreVia.ImagePool
{
	[TypeGuid("{394FA7D9-6F2F-4cd0-8FC5-6C3F0BBF1344}")]
	public class ImagePoolObjectFactory : IObjectFactory
	{
		#region IObjectFactory Members

		public Guid Namespace
		{
			get { return ImagePoolObject.NamespaceGuid; }
		}
		public string Name
		{
			get { return _resourceMgr.GetString("ImagePoolObjectFactory_Name"); }
		}
		public string Description
		{
			get { return _resourceMgr.GetString("ImagePoolObjectFactory_Description"); }
		}
		public Icon SmallIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolSmall.ico"); }
		}
		public Icon LargeIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolLarge.ico"); }
		}
		public Control WizardPage
		{
			get { return _wizardPage; }
		}
		public Control ObjectNameControl
		{
			get { return _wizardPage.ObjectNameControl; }
		}
		public string ObjectBaseName
		{
			get { return "ImagePool"; }
		}
		public IObject Create()
		{
			return Create(new string[] { });
		}
		public IObject Create(string[] stBatchArguments)
		{
			// Arguments "2", "4" and "6" select the hidden, transient and hidden-transient
			// classes; a null or empty array or any other first value falls through to a plain
			// ImagePoolObject, so Create() always yields the plain class.
			if (stBatchArguments != null && stBatchArguments.Length >= 1)
			{
				if (stBatchArguments[0] == "2")
					return new HiddenImagePoolObject();
				else if (stBatchArguments[0] == "4")
					return new TransientImagePoolObject();
				else if (stBatchArguments[0] == "6")
					return new HiddenTransientImagePoolObject();
			}
			return new ImagePoolObject();
		}
		public void ObjectCreated(int nProjectHandle, Guid guidObject)
		{
			IMetaObjectStub mos = APEnvironment.ObjectMgr.GetMetaObjectStub(nProjectHandle, guidObject);
			// Any object implementing either marker interface returns here, so the library is
			// loaded only for objects without these markers.
			if (typeof(IHiddenObject).IsAssignableFrom(mos.ObjectType)
				|| typeof(ITransientObject).IsAssignableFrom(mos.ObjectType))
			{
				return;
			}

			// The application guid found for the new object is passed to the loader together with
			// the project handle.
			Guid guidApp = ImagePoolUtilities.GetApplicationGuid(nProjectHandle, guidObject);
			APEnvironment.LibraryLoader.LoadPlaceholderLibrary("CmpBitmapPool", "CmpBitmapPool, * (System)", 
                nProjectHandle, guidApp, Guid.Empty, false);
		}

		public bool AcceptsParentObject(IObject parentObject)
		{
			// A disabled feature rejects every parent, including null.
			if (!SupportsImagePool)
				return false;
			if (parentObject != null)
			{
				if (ReflectionHelper.CheckImplementsInterface(parentObject, typeof(IApplicationObject).FullName))
					return true;
			}
			else return true; // null means insert into plc logic
			return false;
		}
		public Type ObjectType
		{
			get { return typeof(ImagePoolObject); }
		}
		public Type[] EmbeddedObjectTypes
		{
			get { return new Type[] { typeof(ArrayList) }; }
		}
		#endregion
		private static bool SupportsImagePool
		{
			get
			{
                IFeatureSettingsManager mgr = APEnvironment.FeatureSettingsMgrOrNull;
                // With no feature settings manager available, the feature counts as enabled.
                return null == mgr || mgr.GetFeatureSettingValue("create-object", "image-pool", true);
			}
		}
		private readonly ImagePoolWizardPage _wizardPage = new ImagePoolWizardPage();
        private readonly ResourceManager _resourceMgr = new ResourceManager(typeof(Strings));
	}
}

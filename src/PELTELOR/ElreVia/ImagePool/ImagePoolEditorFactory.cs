/*
 * Two editor factories create the same editor type, ImagePoolEditor, and divide the objects it may
 * open between them. The first takes image pool objects that are not global image pools, and the
 * second takes only global ones. Each factory supplies its own name, description and icons from
 * resources, and exposes the guid from its own TypeGuid attribute.
 */
using System;
using System.Text;
using System.Drawing;
using System.Resources;
using System.Reflection;

using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Views;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// EditorFactoryClass.
	/// </summary>
	[TypeGuid("{6C163E01-6D39-4965-A151-168704BDE4D7}")]
	public class ImagePoolEditorFactory : IModelessEditorViewFactory
	{
		private ResourceManager _resourceMgr = new ResourceManager(typeof(Strings));

		public	IEditorView	Create()
		{
			return (new ImagePoolEditor());
		}

		public  bool CanAcceptObject(string stObjectItf, string stEmbeddedObjectItf)
		{
			// Matches by full interface name, so only an object whose interface name is exactly
			// IImagePoolObject qualifies; derived interfaces are not recognized here.
			return ((stObjectItf == typeof(IImagePoolObject).FullName) && (stObjectItf != typeof(IGlobalImagePoolObject).FullName));
		}

		public bool AcceptsObjectType(Type objectItfType, Type[] embeddedObjectItfTypes)
		{
			// Uses IsAssignableFrom, so derived interfaces qualify too; a type that also
			// implements IGlobalImagePoolObject is left to GlobalImagePoolEditorFactory.
			return typeof(IImagePoolObject).IsAssignableFrom(objectItfType) && !typeof(IGlobalImagePoolObject).IsAssignableFrom(objectItfType);
		}

		public Icon LargeIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolLarge.ico"); }
		}

		public string Description
		{
			get { return _resourceMgr.GetString("ImagePoolFactory_Description"); }
		}

		public string Name
		{
			get { return _resourceMgr.GetString("ImagePoolFactory_Name"); }
		}

		public Icon SmallIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.ImagePool.Resources.ImagePoolSmall.ico"); }
		}

		/// <summary>
		/// Get the GUID of the TypeGuidAttribute.
		/// </summary>
		public static Guid TypeGuid
		{
			// Reads the guid from the class's own TypeGuid attribute by reflection, so the
			// property and the attribute cannot drift apart.
			get { return((TypeGuidAttribute)(typeof(ImagePoolEditorFactory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0])).Guid; }
		}
	}

	[TypeGuid("{23CDF4CC-C1A1-4CD6-96F8-216B9617665D}")]
	public class GlobalImagePoolEditorFactory : IModelessEditorViewFactory
	{
		private ResourceManager _resourceMgr = new ResourceManager(typeof(Strings));

		public IEditorView Create()
		{
			return (new ImagePoolEditor());
		}

		public bool CanAcceptObject(string stObjectItf, string stEmbeddedObjectItf)
		{
			// This is an exact name match; unlike AcceptsObjectType below, derived interfaces do
			// not match.
			return (stObjectItf == typeof(IGlobalImagePoolObject).FullName);
		}

		public bool AcceptsObjectType(Type objectItfType, Type[] embeddedObjectItfTypes)
		{
			return typeof(IGlobalImagePoolObject).IsAssignableFrom(objectItfType);
		}

		public Icon LargeIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.ImagePool.Resources.GlobalImagePoolLarge.ico"); }
		}

		public string Description
		{
			get { return _resourceMgr.GetString("GlobalImagePoolFactory_Description"); }
		}

		public string Name
		{
			get { return _resourceMgr.GetString("GlobalImagePoolFactory_Name"); }
		}

		public Icon SmallIcon
		{
			get { return APEnvironment.Engine.ResourceManager.GetIcon(this.GetType(), "PELTELOR.ElreVia.ImagePool.Resources.GlobalImagePoolSmall.ico"); }
		}

		/// <summary>
		/// Get the GUID of the TypeGuidAttribute.
		/// </summary>
		public static Guid TypeGuid
		{
			get { return ((TypeGuidAttribute)(typeof(GlobalImagePoolEditorFactory).GetCustomAttributes(typeof(TypeGuidAttribute), false)[0])).Guid; }
		}
	}
}

using System;
using Microsoft.Win32;
using System.Drawing.Imaging;



namespace PELTELOR.ElreVia.ImagePool
{
	#region enums

	/// <summary>
	/// Union that represents the reference mode
	/// </summary>
	public enum ReferenceMode
	{
		/// <summary>
		/// Only a reference to the original image
		/// </summary>
		Link,
		/// <summary>
		/// If the reference can't be resolved, an embedded copy is used
		/// </summary>
		LinkAndEmbed,
		/// <summary>
		/// Only an embedded copy of the original image
		/// </summary>
		Embed
	};

	/// <summary>
	/// action types for Undomanager
	/// </summary>
	public enum ImagePoolActionTypes : uint
	{
		/// <summary>
		/// add an ImagePoolItem
		/// </summary>
		AddImagePoolItemAction = 0,
		/// <summary>
		/// remove an ImagePoolItem
		/// </summary>
		RemoveImagePoolItemAction,
		/// <summary>
		/// change properties of an ImagePoolItem
		/// </summary>
		ChangeImagePoolItemAction
	};
	#endregion

	/// <summary>
	/// Identifier prefix for the bitmap pool namespace. The trailing dot is part of the constant.
	/// </summary>
	public static class NamespaceConstants
	{
		///<summary>
		/// identifiers for defined namespaces
		///</summary>
		public const string BitmapPoolPrefix	= "VisuElems.";
	}

	/// <summary>
	/// Interface for StdLibSupport provides methods for important ElreVia-Library identifiers
	/// </summary>
	public interface ILibraryIdentifiers
	{
		///<summary>
		/// returns the Standard-Concat Function, needed for String-Copy and Concatenation
		///</summary>
		string StandardConcat	{get;}
		///<summary>
		/// returns the Standard-Len Function, needed for String-Copy and Concatenation
		///</summary>
		string StandardLen		{get;}
	}
}

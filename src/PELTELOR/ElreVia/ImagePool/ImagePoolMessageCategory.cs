/*
 * Defines the message category under which image pool messages are grouped. It is exposed as a
 * shared singleton instance that has no icon and shows the localized image pool name as its text.
 */
using PELTELOR.ElreVia.Core.Messages;
using System.Drawing;
using PELTELOR.ElreVia.ImagePool;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// Category for image pool messages.
	/// </summary>
	[TypeGuid ("{99163C25-8BFA-41F5-B7C2-7587C87BB8D7}")]
	public class ImagePoolMessageCategory : IMessageCategory
	{

		#region Singleton impl.
		/// <summary>
		/// Category for image pool messages.
		/// </summary>
		public static readonly IMessageCategory Singleton = new ImagePoolMessageCategory();
		public ImagePoolMessageCategory()
		{
		}

		#endregion
		#region IMessageCategory Members

		public Icon Icon
		{
			get { return null; }
		}

		public string Text
		{
			get { return Strings.ImagePoolBase_Name; }
		}

		#endregion
	}
}

using System;
using System.Drawing;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.ImagePool
{
	/// <summary>
	/// The category of the messages that the project archive's image category reports.
	/// </summary>
	[TypeGuid("{7A3D9E52-61C4-4B08-A5F7-3E1B0C92D846}")]
	public class SaveArchiveMessageCategory : IMessageCategory
	{
		public static readonly IMessageCategory Singleton = new SaveArchiveMessageCategory();

		public Icon Icon
		{
			get { return null; }
		}

		public string Text
		{
			get { return Strings.ArchiveImages_Name; }
		}
	}

	/// <summary>
	/// A message about an image of a pool while a project archive is saved or extracted.
	/// </summary>
	internal class SaveArchiveMessage : IMessage
	{
		private readonly int _nProjectHandle;
		private readonly Guid _objectGuid;
		private readonly string _stText;
		private readonly Severity _severity;

		public SaveArchiveMessage(int nProjectHandle, Guid objectGuid, string stText, Severity severity)
		{
			_nProjectHandle = nProjectHandle;
			_objectGuid = objectGuid;
			_stText = stText;
			_severity = severity;
		}

		public int ProjectHandle
		{
			get { return _nProjectHandle; }
		}

		public Guid ObjectGuid
		{
			get { return _objectGuid; }
		}

		public long Position
		{
			get { return -1; }
		}

		public string Text
		{
			get { return _stText; }
		}

		public Severity Severity
		{
			get { return _severity; }
		}
	}
}

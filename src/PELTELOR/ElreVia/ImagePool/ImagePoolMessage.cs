using System;

using PELTELOR.ElreVia.Core.Messages;

namespace PELTELOR.ElreVia.ImagePool
{
    /// <summary>
    /// Represents a message for the message service
    /// </summary>
    internal class ImagePoolMessage : IMessage
    {
        private readonly string _stText;
        private readonly int _iProjectHandle;
        private Guid _gdObject;
        private readonly long _lPosition;
        private readonly Severity _severity;

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="stText">The message text.</param>
        /// <param name="iProjectHandle">The project handle.</param>
        /// <param name="gdObject">The guid of the object.</param>
        /// <param name="lPosition">The position of the object.</param>
        /// <param name="severity">The severity.</param>
        public ImagePoolMessage(string stText, int iProjectHandle, Guid gdObject, long lPosition, Severity severity)
        {
            // Values are stored as given, without checks, so Text may be null.
            _stText = stText;
            _iProjectHandle = iProjectHandle;
            _gdObject = gdObject;
            _lPosition = lPosition;
            _severity = severity;
        }

        /// <summary>
        /// The project handle.
        /// </summary>
        public int ProjectHandle
        {
            get { return _iProjectHandle; }
        }

        /// <summary>
        /// The guid of the object this message is associated with.
        /// </summary>
        public Guid ObjectGuid
        {
            get { return _gdObject; }
        }

        /// <summary>
        /// The position this message is associated with.
        /// </summary>
        public long Position
        {
            get { return _lPosition; }
        }

        /// <summary>
        /// PositionOffset is always 0. The message refers only to Position, with no offset inside
        /// it.
        /// </summary>
        public short PositionOffset
        {
            get { return 0; }
        }

        /// <summary>
        /// Length is always 0, so no span is marked.
        /// </summary>
        public short Length
        {
            get { return 0; }
        }

        /// <summary>
        /// The message text.
        /// </summary>
        public string Text
        {
            get { return _stText; }
        }

        /// <summary>
        /// The severity of the message.
        /// </summary>
        public Severity Severity
        {
            get { return _severity; }
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Base class of the common service exceptions carrying an event id.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        /// <summary>
        /// Left at its default when the object is built by the serialization constructor; the event
        /// id is not restored from the stream.
        /// </summary>
        private readonly ICSEventId _err;

        /// <summary>
        /// Gets the event id of the exception.
        /// </summary>
        public ICSEventId GetEventId
        {
            get { return _err; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected BaseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        public BaseException()
        {
            _err = ICSEventId.ICSNone;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public BaseException(string message)
            : base(message)
        {
            _err = ICSEventId.ICSNone;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        protected BaseException(ICSEventId icsEventId)
        {
            _err = icsEventId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        /// <param name="inner">The inner exception.</param>
        protected BaseException(ICSEventId icsEventId, Exception inner)
            : base(BuildMessage(icsEventId, inner), inner)
        {
            _err = icsEventId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        /// <param name="inner">The inner exception.</param>
        public BaseException(string message, Exception inner)
            : base(message, inner)
        {
            _err = ICSEventId.ICSNone;
        }

        /// <summary>
        /// A missing map entry leaves eventText null, so the message ends with ": " and nothing after
        /// it. The inner exception is not used in the text.
        /// </summary>
        private static string BuildMessage(ICSEventId icsEventId, Exception inner)
        {
            string eventText;
            EventIDText.Map.TryGetValue(icsEventId, out eventText);
            return icsEventId.ToText() + ": " + eventText;
        }
    }
}

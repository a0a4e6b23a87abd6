namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown if the server is unavailable
    /// </summary>
    [Serializable()]
    public class ServerUnavailableException : ServerException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerUnavailableException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected ServerUnavailableException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerUnavailableException"/> class.
        /// </summary>
        public ServerUnavailableException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerUnavailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ServerUnavailableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerUnavailableException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public ServerUnavailableException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerUnavailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ServerUnavailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown in case of network availability problems
    /// </summary>
    [Serializable()]
    public class NetworkAvailableException : BaseException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAvailableException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected NetworkAvailableException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAvailableException"/> class.
        /// </summary>
        public NetworkAvailableException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAvailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public NetworkAvailableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAvailableException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public NetworkAvailableException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAvailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public NetworkAvailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

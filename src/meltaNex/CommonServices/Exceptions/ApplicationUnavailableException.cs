namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using log4net.Core;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be raised if the service is currently not available or under maintenance.
    /// </summary>
    [Serializable()]
    public class ApplicationUnavailableException : BaseException
    {

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUnavailableException"/> class.
        /// </summary>
        public ApplicationUnavailableException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUnavailableException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected ApplicationUnavailableException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUnavailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ApplicationUnavailableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUnavailableException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public ApplicationUnavailableException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationUnavailableException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ApplicationUnavailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Common ServiceException
    /// </summary>
    [Serializable]
    public class CommonServiceException : BaseException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected CommonServiceException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        public CommonServiceException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CommonServiceException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public CommonServiceException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        /// <param name="icsEventId">The ICSEventId of the exception.</param>
        public CommonServiceException(ICSEventId icsEventId, Exception inner)
            : base(icsEventId, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommonServiceException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CommonServiceException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown if an error during ciphering occurs.
    /// </summary>
    [Serializable()]
    public class CipheringException : ServerException
    {
        /// <summary>
        /// These codes are internal and are matched against error codes sent back by the server;
        /// they must stay equal to the server values.
        /// </summary>
        internal const string CipheringServerErrorcode = "0A_ILZ5193";
        internal const string CipheringMethodNotAllowedErrorcode = "0A_ILZ5999";
        internal const string CipheringBadRequestErrorcode = "0A_ILZ5249";

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringException"/> class.
        /// </summary>
        public CipheringException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public CipheringException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringException"/> class from <see cref="SerializationInfo"/> and <see cref="StreamingContext"/>.
        /// </summary>
        /// <param name="serializationInfo">The information.</param>
        /// <param name="streamingContext">The streaming context.</param>
        protected CipheringException(SerializationInfo serializationInfo, StreamingContext streamingContext)
           : base(serializationInfo, streamingContext)
        {
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown, if server gets an unciphered request but is configured to only allow ciphered requests.
    /// </summary>
    [Serializable()]
    public class CipheringUncipheredRequestException : CipheringException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringUncipheredRequestException"/> class.
        /// </summary>
        public CipheringUncipheredRequestException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringUncipheredRequestException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringUncipheredRequestException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringUncipheredRequestException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public CipheringUncipheredRequestException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringUncipheredRequestException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringUncipheredRequestException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringUncipheredRequestException"/> class from <see cref="SerializationInfo"/> and <see cref="StreamingContext"/>.
        /// </summary>
        /// <param name="serializationInfo">The information.</param>
        /// <param name="streamingContext">The streaming context.</param>
        protected CipheringUncipheredRequestException(SerializationInfo serializationInfo, StreamingContext streamingContext)
           : base(serializationInfo, streamingContext)
        {
        }
    }
}

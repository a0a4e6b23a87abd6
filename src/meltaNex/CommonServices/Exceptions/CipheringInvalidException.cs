namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown, if provided ciphered body is invalid, e.g. can not be deciphered due to non valid certificates etc..
    /// </summary>
    [Serializable()]
    public class CipheringInvalidException : CipheringException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringInvalidException"/> class.
        /// </summary>
        public CipheringInvalidException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringInvalidException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringInvalidException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringInvalidException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public CipheringInvalidException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringInvalidException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CipheringInvalidException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CipheringInvalidException"/> class from <see cref="SerializationInfo"/> and <see cref="StreamingContext"/>.
        /// </summary>
        /// <param name="serializationInfo">The information.</param>
        /// <param name="streamingContext">The streaming context.</param>
        protected CipheringInvalidException(SerializationInfo serializationInfo, StreamingContext streamingContext)
           : base(serializationInfo, streamingContext)
        {
        }
    }
}

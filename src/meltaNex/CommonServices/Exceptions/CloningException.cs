namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;
    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be thrown in case of cloning issues
    /// </summary>
    [Serializable()]
    public class CloningException : ServerException
    {
        /// <summary>
        /// Internal error code the server returns for cloning failures; it must stay equal to the
        /// value the server sends.
        /// </summary>
        internal const string CloningErrorcode = "0A_ILZ5066";

        /// <summary>
        /// Initializes a new instance of the <see cref="CloningException"/> class.
        /// </summary>
        public CloningException()
            : base()
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloningException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CloningException(string message)
            : base(message)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloningException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public CloningException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloningException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public CloningException(string message, Exception inner)
            : base(message, inner)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="CloningException"/> class.
        /// </summary>
        /// <param name="serializationInfo">The info.</param>
        /// <param name="streamingContext">The context.</param>
        protected CloningException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
        }
    }
}

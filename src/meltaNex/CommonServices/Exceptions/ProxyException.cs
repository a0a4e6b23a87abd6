namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Exception to be raised if proxy error appears.
    /// </summary>
    [Serializable()]
    public class ProxyException : BaseException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected ProxyException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        public ProxyException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ProxyException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public ProxyException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public ProxyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProxyException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        /// <param name="inner">The inner exception.</param>
        /// <param name="address">The url, where the proxy error appeared.</param>
        public ProxyException(string message, Exception inner, string address)
            : base(message, inner)
        {
            // Only this constructor sets Address; with all others it stays null.
            this.Address = address;
        }

        /// <summary>
        /// Gets url, where the proxy error appeared.
        /// </summary>
        public string Address { get; private set; }
    }
}

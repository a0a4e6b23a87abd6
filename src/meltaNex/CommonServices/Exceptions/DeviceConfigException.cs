namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
    using System;
    using System.Runtime.Serialization;

    using IXVIVAN.meltaNex.CommonServices.Logging;

    using log4net.Core;

    /// <summary>
    /// Common Service Config exception
    /// </summary>
    [Serializable]
    public class DeviceConfigException : BaseException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigException"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected DeviceConfigException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigException"/> class.
        /// </summary>
        public DeviceConfigException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public DeviceConfigException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigException"/> class.
        /// </summary>
        /// <param name="icsEventId">The event id of the exception.</param>
        public DeviceConfigException(ICSEventId icsEventId)
            : base(icsEventId)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceConfigException"/> class.
        /// </summary>
        /// <param name="message">The message for the exception.</param>
        public DeviceConfigException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}

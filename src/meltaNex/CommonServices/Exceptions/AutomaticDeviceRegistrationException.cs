/*
 * Belongs to the BaseException hierarchy, and its public constructors take only a message and an
 * optional inner exception, so the event id always stays ICSNone.
 */
namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
  using System;
  using System.Runtime.Serialization;

  [Serializable]
  public class AutomaticDeviceRegistrationException : BaseException
  {
    public AutomaticDeviceRegistrationException()
        : base()
    {
    }

    public AutomaticDeviceRegistrationException(string message)
         : base(message)
    {
    }

    public AutomaticDeviceRegistrationException(string message, Exception innerException)
         : base(message, innerException)
    {
    }

    /// <summary>
    /// The deserialization path does not set the base event id field.
    /// </summary>
    protected AutomaticDeviceRegistrationException(SerializationInfo serializationInfo, StreamingContext streamingContext)
      : base(serializationInfo, streamingContext)
    {
    }
  }
}

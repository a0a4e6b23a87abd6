namespace IXVIVAN.meltaNex.CommonServices.Exceptions
{
  using System;
  using System.Runtime.Serialization;

  using IXVIVAN.meltaNex.CommonServices.Logging;

  /// <summary>
  /// Exception to be thrown, if server certificate is not valid.
  /// </summary>
  [Serializable]
  public class CipheringNotValidCertificateException : CommonServiceException
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="CipheringNotValidCertificateException"/> class.
    /// </summary>
    public CipheringNotValidCertificateException()
     : base()
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="CipheringNotValidCertificateException"/> class.
    /// </summary>
    /// <param name="message">The message for the exception.</param>
    public CipheringNotValidCertificateException(string message)
       : base(message)
    { }

    /// <summary>
    /// Initializes a new instance of the <see cref="CipheringNotValidCertificateException"/> class.
    /// </summary>
    /// <param name="icsEventId">The event id of the exception.</param>
    public CipheringNotValidCertificateException(ICSEventId icsEventId)
       : base(icsEventId)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CipheringNotValidCertificateException"/> class.
    /// </summary>
    /// <param name="message">The message for the exception.</param>
    public CipheringNotValidCertificateException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CipheringNotValidCertificateException"/> class from <see cref="SerializationInfo"/> and <see cref="StreamingContext"/>.
    /// </summary>
    /// <param name="serializationInfo">The information.</param>
    /// <param name="streamingContext">The streaming context.</param>
    protected CipheringNotValidCertificateException(SerializationInfo serializationInfo, StreamingContext streamingContext)
      : base(serializationInfo, streamingContext)
    {
    }
  }
}

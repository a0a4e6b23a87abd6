/*
 * Carries an encrypted request as three Base64 strings: an encrypted AES key, a signature hash and
 * the encrypted body, which serializes under the name encryptedBody. The internal constructor
 * encodes raw bytes, while the public parameterless one leaves every property null, ready for
 * deserialization or manual filling.
 */
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Properties;
using System;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [DataContract(Name = "CipherCommunicationRequestDTO")]
  public class CipherCommunicationRequestDTO
  {
    internal CipherCommunicationRequestDTO(
      byte[] encryptedAesKey,
      byte[] signatureHash,
      byte[] encryptedRequest)
    {
      // The key and signature are required, and a missing one is logged and raised as
      // ArgumentException. A null body is allowed and leaves EncryptedRequest null.
      if (encryptedAesKey != null && signatureHash != null)
      {
        this.EncryptedAesKey = Convert.ToBase64String(encryptedAesKey);
        this.SignatureHash = Convert.ToBase64String(signatureHash);
        this.EncryptedRequest = encryptedRequest == null ? (string) null : Convert.ToBase64String(encryptedRequest);
      }
      else
      {
        Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunicationRequestDTO.CipherCommunicationRequestDTO", "Invalid arguments", EventKind.Technical, LogLevel.Error);
        throw new ArgumentException(EventIdCatalog.ICS0123.ToText() + " CipherCommunicationRequestDTO.CipherCommunicationRequestDTO");
      }
    }

    public CipherCommunicationRequestDTO()
    {
    }

    [DataMember(Name = "encryptedAesKey")]
    public string EncryptedAesKey { get; set; }

    [DataMember(Name = "signatureHash")]
    public string SignatureHash { get; set; }

    [DataMember(Name = "encryptedBody")]
    public string EncryptedRequest { get; set; }
  }
}

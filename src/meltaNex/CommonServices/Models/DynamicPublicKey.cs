using System;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    [DataContract(Name = "DynamicPublicKey")]
    public class DynamicPublicKey
    {
        /// <summary>
        /// Always leaves both arrays non-null. A null DTO, a null string or invalid base64 yields
        /// two empty arrays instead of an exception, and callers must treat an empty array as "no
        /// key".
        /// </summary>
        public DynamicPublicKey(DynamicPublicKeyDTO dynamicPublicKeyDTO)
        {
            if(dynamicPublicKeyDTO == null)
            {
                PublicKey = new byte[0];
                SignatureHash = new byte[0];
                return;
            }

            try
            {
                // If the first decode succeeds and the second fails, the catch resets both fields,
                // so a key is never kept without its signature.
                PublicKey = System.Convert.FromBase64String(dynamicPublicKeyDTO.PublicKey);
                SignatureHash = System.Convert.FromBase64String(dynamicPublicKeyDTO.SignatureHash);
            }
            catch(Exception ex) when (ex is ArgumentException || ex is FormatException || ex is NullReferenceException)
            {
                PublicKey = new byte[0];
                SignatureHash = new byte[0];
            }
        }

        /// <summary>
        /// Gets the certificate of the partner (bytes).
        /// </summary>
        [DataMember(Name = "publicKey")]
        public byte[] PublicKey { get; set; }

        /// <summary>
        /// Gets the asymetric signature hash (bytes).
        /// </summary>
        [DataMember(Name = "signatureHash")]
        public byte[] SignatureHash { get; set; }
    }

    /// <summary>
    /// Wire form of DynamicPublicKey. Both values are base64 strings, and the constructor above
    /// decodes them.
    /// </summary>
    [DataContract(Name = "DynamicPublicKeyDTO")]
    public class DynamicPublicKeyDTO
    {
        /// <summary>
        /// Gets the certificate of the partner base 64 (string).
        /// </summary>
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }

        /// <summary>
        /// Gets the asymetric signature hash base 64 (string).
        /// </summary>
        [DataMember(Name = "signatureHash")]
        public string SignatureHash { get; set; }
    }
}

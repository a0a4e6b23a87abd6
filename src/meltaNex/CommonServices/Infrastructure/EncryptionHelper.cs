/*
 * Wraps the platform AES and RSA providers for byte and stream encryption, key derivation and
 * signature checks. All three AES methods get their provider from one factory that builds a
 * 128-bit ECB provider with PKCS7 padding. Each caller then sets its own key and disposes the
 * provider. Every method that takes input returns null or false when an argument is null, while
 * other failures surface as exceptions from the providers.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

using IXVIVAN.meltaNex.CommonServices.Infrastructure.CSInteropKeys;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    internal static class EncryptionHelper
    {
        /// <summary>
        /// Sizes are in bits; divided by 8 they give the 16-byte IV and the derived key length.
        /// </summary>
        const int keySize = 128, blockSize = 128;

        /// <summary>
        /// Ownership passes to the caller, who must dispose the result. The temporary variable is
        /// cleared only after every setter succeeds, so if one throws, the finally block disposes
        /// the half-configured provider before the exception propagates.
        /// </summary>
        private static AesCryptoServiceProvider GetCryptoProvider()
        {
            AesCryptoServiceProvider cryptoProvider = null;
            AesCryptoServiceProvider tempCryptoProvider = null;
            try
            {
                tempCryptoProvider = new AesCryptoServiceProvider();
                tempCryptoProvider.Padding = PaddingMode.PKCS7;
                tempCryptoProvider.Mode = CipherMode.ECB;
                tempCryptoProvider.KeySize = keySize;
                tempCryptoProvider.BlockSize = blockSize;
                tempCryptoProvider.IV = new byte[blockSize / 8];

                cryptoProvider = tempCryptoProvider;
                tempCryptoProvider = null;
            }
            finally
            {
                if (tempCryptoProvider != null)
                    tempCryptoProvider.Dispose();
            }

            return cryptoProvider;
        }

        internal static byte[] EncryptAes(byte[] data, byte[] key)
        {
            if (data != null && key != null)
            {
                using (AesCryptoServiceProvider cryptoProvider = GetCryptoProvider())
                {
                    // Assigning the key resizes KeySize to match, and a key that is not 16, 24 or
                    // 32 bytes long throws.
                    cryptoProvider.Key = key;
                    // PKCS7 always adds padding, so 20 bytes of data encrypt to 32, and 16 bytes
                    // also become 32 because a whole pad block is appended.
                    using (ICryptoTransform encryptor = cryptoProvider.CreateEncryptor())
                        return encryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }

            return null;
        }

        internal static byte[] DecryptAes(byte[] data, byte[] key)
        {
            if (data != null && key != null)
            {
                using (AesCryptoServiceProvider cryptoProvider = GetCryptoProvider())
                {
                    cryptoProvider.Key = key;
                    // Throws if the data length is not a multiple of 16 or if the padding does not
                    // check out, as happens with a wrong key.
                    using (ICryptoTransform decryptor = cryptoProvider.CreateDecryptor())
                        return decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }

            return null;
        }

        internal static string DecryptAes(Stream stream, byte[] key)
        {
            if (stream != null && key != null)
            {
                using (AesCryptoServiceProvider cryptoProvider = GetCryptoProvider())
                {
                    cryptoProvider.Key = key;
                    cryptoProvider.Padding = PaddingMode.PKCS7;
                    // Disposing the reader closes the crypto stream and with it the caller's
                    // stream; the plaintext is decoded as text with the reader's default UTF-8
                    // handling.
                    using (ICryptoTransform decryptor = cryptoProvider.CreateDecryptor())
                    using (CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                    using (StreamReader streamReader = new StreamReader(cryptoStream))
                        return streamReader.ReadToEnd();
                }
            }

            return null;
        }

        internal static byte[] CreateNewAesKey(string aesPassword)
        {
            if (aesPassword == null) return null;

            // The salt is fresh and random and is not returned, so the same password yields a
            // different key on every call.
            byte[] newSalt = new byte[8];
            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                rngCsp.GetBytes(newSalt);
                // Uses PBKDF2 with 1000 iterations, and keySize / 8 asks for 16 bytes of key.
                using (Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(aesPassword), newSalt, 1000))
                    return rfc.GetBytes(keySize / 8);
            }
        }

        internal static byte[] EncryptRSA(byte[] data, byte[] publicKey)
        {
            if (data != null && publicKey != null)
            {
                using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
                {
                    // The parser turns the publicKey bytes into RSAParameters for import.
                    RSAParameters rsaParameters = new AsnKeyParser(publicKey).ParseRSAPublicKey();
                    rsaProvider.ImportParameters(rsaParameters);
                    // Passing false selects PKCS#1 v1.5 padding, which limits data to the key's
                    // byte length minus 11, for example 117 bytes with a 1024-bit key.
                    return rsaProvider.Encrypt(data, false);
                }
            }

            return null;
        }

        internal static byte[] DecryptRSA(byte[] data, byte[] privateKey)
        {
            if (data != null && privateKey != null)
            {
                using (RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider())
                {
                    // The private key must be a CSP key blob; decryption uses the same v1.5
                    // padding as EncryptRSA.
                    rsaProvider.ImportCspBlob(privateKey);
                    return rsaProvider.Decrypt(data, false);
                }
            }

            return null;
        }

        /// <summary>
        /// Hashes the data with MD5 inside VerifyData; the caller keeps ownership of the provider
        /// and must already have loaded its public key.
        /// </summary>
        internal static bool VerifyDataRsa(byte[] data, byte[] signature, RSACryptoServiceProvider rsaProvider)
        {
            if (data != null && signature != null && rsaProvider != null)
            {
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                    return rsaProvider.VerifyData(data, md5, signature);
            }

            return false;
        }

        /// <summary>
        /// Performs the same check as VerifyDataRsa, but computes the MD5 digest explicitly and
        /// passes the hash algorithm by its OID.
        /// </summary>
        internal static bool VerifySignatureHash(byte[] data, byte[] signature, RSACryptoServiceProvider rsaProvider)
        {
            if (data != null && signature != null && rsaProvider != null)
            {
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    byte[] hashValue = md5.ComputeHash(data);
                    return rsaProvider.VerifyHash(hashValue, CryptoConfig.MapNameToOID("MD5"), signature);
                }
            }

            return false;
        }
    }
}

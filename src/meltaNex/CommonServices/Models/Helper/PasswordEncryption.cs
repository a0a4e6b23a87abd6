/*
 * Converts a string to Base64 AES ciphertext under a password and back again. Encrypt and Decrypt
 * each build a fresh AES object through InializeAesProvider, which derives both key and IV from
 * MD5 hex digests of the password and of its reversal, so the same text and password always give
 * the same ciphertext. Encrypt logs failures and returns an empty string, while Decrypt logs and
 * rethrows cryptographic errors, so a wrong password or damaged data reaches its caller. Empty or
 * null input to either method returns an empty string without building a cipher.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    internal static class PasswordEncryption
    {
        internal static string Encrypt(string toEncrypt, string password)
        {
            if (string.IsNullOrEmpty(toEncrypt))
            {
                return string.Empty;
            }

            try
            {
                using (AesManaged aesAlg = InializeAesProvider(password))
                {
                    using (MemoryStream encryptedDataStream = new MemoryStream())
                    {
                        byte[] toEncryptByte = Encoding.UTF8.GetBytes(toEncrypt);
                        CryptoStream cryptoStrm = new CryptoStream(encryptedDataStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write);
                        cryptoStrm.Write(toEncryptByte, 0, toEncryptByte.Length);
                        // Writes the last padded block; without it the final partial block never
                        // reaches the memory stream and the output is cut short.
                        cryptoStrm.FlushFinalBlock();
                        return Convert.ToBase64String(encryptedDataStream.ToArray());
                    }
                }
            }
            catch (EncoderFallbackException eEx)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0139, "PasswordEncryption.Encrypt", eEx.ToString(), EventKind.Technical, LogLevel.Error, eEx);
                }
            }
            catch (DecoderFallbackException dex)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0143, "PasswordEncryption.Encrypt", dex.ToString(), EventKind.Technical, LogLevel.Error, dex);
                }
            }
            catch (CryptographicException ex)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0010, "PasswordEncryption.Encrypt", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                }
            }

            // Reached only after one of the handlers above has logged, so callers cannot tell a
            // failure from empty input.
            return string.Empty;
        }

        internal static string Decrypt(string toDecrypt, string password)
        {
            if (string.IsNullOrEmpty(toDecrypt))
            {
                return string.Empty;
            }

            try
            {
                using (AesManaged aesAlg = InializeAesProvider(password))
                {
                    using (MemoryStream decryptStreamTarget = new MemoryStream())
                    {
                        CryptoStream decryptStreamDecrypt = new CryptoStream(decryptStreamTarget, aesAlg.CreateDecryptor(), CryptoStreamMode.Write);
                        // Input that is not valid Base64 throws a FormatException, which none of
                        // these handlers catch, so it propagates to the caller.
                        byte[] toDecryptByte = Convert.FromBase64String(toDecrypt);
                        decryptStreamDecrypt.Write(toDecryptByte, 0, toDecryptByte.Length);
                        // A wrong password or altered ciphertext usually fails here on the padding
                        // check, landing in the CryptographicException handler below.
                        decryptStreamDecrypt.FlushFinalBlock();
                        return Encoding.UTF8.GetString(decryptStreamTarget.ToArray());
                    }
                }
            }
            catch (EncoderFallbackException eEx)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0139, "PasswordEncryption.Decrypt", eEx.ToString(), EventKind.Technical, LogLevel.Error, eEx);
                }
            }
            catch (DecoderFallbackException dex)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0143, "PasswordEncryption.Decrypt", dex.ToString(), EventKind.Technical, LogLevel.Error, dex);
                }
            }
            catch (CryptographicException ex)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0010, "PasswordEncryption.Decrypt", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                }
                // Unlike Encrypt, decryption errors are rethrown after logging so callers can
                // react to a bad password.
                throw;
            }

            return string.Empty;
        }

        /// <summary>
        /// The caller owns the returned object and must dispose it, as both callers do with using.
        /// </summary>
        private static AesManaged InializeAesProvider(string key)
        {
            AesManaged aesAlg = null;
            try
            {
                // The 32 hex characters encode to 32 UTF-8 bytes, giving a 256-bit key; a null or
                // empty password yields an empty key, whose assignment throws a
                // CryptographicException.
                string keyHash = StringToMd5(key);
                string ivHash = StringToMd5(Reverse(key));
                // Keeps 16 of the 32 hex characters so the IV is 16 bytes, matching the AES block
                // size.
                string ivHashHalf = ivHash.Substring(0, ivHash.Length / 2);

                aesAlg = new AesManaged();
                aesAlg.Key = Encoding.UTF8.GetBytes(keyHash);
                aesAlg.IV = Encoding.UTF8.GetBytes(ivHashHalf);
                AesManaged toReturn = aesAlg;
                // Clearing the local stops the finally block from disposing the object being
                // returned; if anything above throws first, finally disposes the half-built
                // instance.
                aesAlg = null;
                return toReturn;
            }
            catch (CryptographicException ex)
            {
                Logger _logger = Logger.Instance();
                if (_logger != null)
                {
                    _logger.Log(ICSEventId.ICS0010, "PasswordEncryption.InializeAesProvider", "Could not initialize Aes Provider", EventKind.Technical, LogLevel.Error, ex);
                }
                throw;
            }
            finally
            {
                if (aesAlg != null)
                {
                    aesAlg.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the digest as lowercase hex, two characters per byte, so 16 bytes become 32
        /// characters; null or empty input returns an empty string.
        /// </summary>
        private static string StringToMd5(string toConvert)
        {
            if (string.IsNullOrEmpty(toConvert))
            {
                return string.Empty;
            }

            MD5 md5Hash = null;
            try
            {
                md5Hash = MD5.Create();
                byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(toConvert));
                StringBuilder md5Covert = new StringBuilder();
                foreach (byte heighElt in data)
                {
                    md5Covert.Append(heighElt.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
                }
                return md5Covert.ToString();
            }
            finally
            {
                if (md5Hash != null)
                {
                    md5Hash.Dispose();
                }
            }
        }

        /// <summary>
        /// Reverses UTF-16 code units, so a surrogate pair ends up swapped; null becomes an empty
        /// string.
        /// </summary>
        private static string Reverse(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            char[] charArray = text.ToCharArray();
            Array.Reverse(charArray);
            return new string(charArray);
        }
    }
}

using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    /// <summary>
    /// The cipher of the configuration, outlet and cache files and of the stored passwords and time
    /// stamps. Its text is the Base64 of IV (16 bytes), AES-256-CBC ciphertext and an HMAC-SHA256
    /// over both (32 bytes), so a changed text fails to decrypt.
    /// </summary>
    internal static class Encryption
    {
        private const int IvLength = 16, KeyLength = 32, MacLength = 32;

        /// <summary>
        /// The format's own passphrase, not a secret: every program that uses this library derives
        /// the same AES and HMAC keys from it and so reads the same files.
        /// </summary>
        private const string FormatPassphrase = "IXVIVAN.meltaNex.CommonServices.Encryption";

        private static readonly byte[] Keys = new Rfc2898DeriveBytes(FormatPassphrase, Encoding.UTF8.GetBytes(FormatPassphrase), 10000).GetBytes(2 * KeyLength);

        internal static string Encrypt(string toEncrypt)
        {
            if (string.IsNullOrEmpty(toEncrypt))
            {
                return string.Empty;
            }

            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(toEncrypt);
                byte[] data = aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                return Convert.ToBase64String(data.Concat(Mac(data, data.Length)).ToArray());
            }
        }

        /// <exception cref="CryptographicException">The text was not written by Encrypt, or was changed.</exception>
        internal static string Decrypt(string toDecrypt)
        {
            if (string.IsNullOrEmpty(toDecrypt))
            {
                return string.Empty;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(toDecrypt);
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The encrypted text is not Base64.", ex);
            }

            int macStart = data.Length - MacLength;
            if (macStart <= IvLength || !Mac(data, macStart).SequenceEqual(data.Skip(macStart)))
            {
                throw new CryptographicException("The encrypted text was changed or is not of this format.");
            }

            using (Aes aes = CreateAes())
            {
                aes.IV = data.Take(IvLength).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, IvLength, macStart - IvLength));
                }
            }
        }

        /// <summary>
        /// A password the server sent for this client, encrypted with the client id.
        /// </summary>
        internal static string DecryptPassword(string encrypted, string clientId)
        {
            return PasswordEncryption.Decrypt(encrypted, clientId);
        }

        internal static SecureString GetSecuredDecryptedPassword(string encryptedPassword)
        {
            return SecureStringHelper.ConvertToSecureString(Decrypt(encryptedPassword));
        }

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            aes.Key = Keys.Take(KeyLength).ToArray();
            return aes;
        }

        private static byte[] Mac(byte[] data, int count)
        {
            using (var hmac = new HMACSHA256(Keys.Skip(KeyLength).ToArray()))
            {
                return hmac.ComputeHash(data, 0, count);
            }
        }
    }
}

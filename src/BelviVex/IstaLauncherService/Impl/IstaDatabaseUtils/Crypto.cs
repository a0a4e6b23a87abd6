/*
 * Encrypts and decrypts strings with a fixed password, salt and IV that the static constructor
 * sets once. Encrypt converts the text to UTF-8, encrypts it with Rijndael in CBC mode and zero
 * padding under a PBKDF2-derived 256-bit key, and returns Base64. Decrypt applies the same key and
 * IV to the Base64 bytes with no padding and strips trailing zero characters. Because the IV never
 * changes, identical input always yields identical output.
 */
namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Text;
    using IXVIVAN.BelviVex.TricLogging;

    /// <summary>
    /// The Crypto class provides static methods for encryption and decryption of string objects.
    /// The algorithm used for the encryption and decryption is Rijndael with a key derived from a password and salt.
    /// </summary>
    public static class Crypto
    {
        static readonly string Pwd;
        static readonly string SaltKey;
        /// <summary>
        /// This must encode to exactly 16 ASCII bytes, the default 128-bit Rijndael block size. The
        /// salt must be at least 8 bytes, or Rfc2898DeriveBytes throws.
        /// </summary>
        static readonly string VIKey;

        static Crypto()
        {
            SaltKey = "SALTKEY1";
            VIKey = "IV_PLACEHOLDER16";
            Pwd = "PASSWORD_PLACEHOLDER";
        }

        public static string Encrypt(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // The key is derived again on every call with the default 1000 PBKDF2 iterations.
            // Taking 32 bytes gives a 256-bit key.
            var keyBytes = new Rfc2898DeriveBytes(Pwd, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // Zero padding fills the last block with zero bytes. For example, 20 UTF-8 bytes
            // become 32 cipher bytes and 44 Base64 characters, while input that is an exact
            // multiple of 16 gets no extra block.
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            byte[] cipherTextBytes;
            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();

                    // The array is read after FlushFinalBlock, so the last padded block is already
                    // in the stream.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }

            return Convert.ToBase64String(cipherTextBytes);
        }

        public static string Decrypt(string encryptedText)
        {
            var token = string.Empty;
            foreach (byte num1 in Assembly.GetEntryAssembly().GetName().GetPublicKeyToken())
                token += string.Format((IFormatProvider)CultureInfo.InvariantCulture, "{0:X2}", (object)(int)num1);
            var cipherTextBytes = Convert.FromBase64String(encryptedText);
            var keyBytes = new Rfc2898DeriveBytes(Pwd, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // Zero padding records no length, so decryption keeps the padding bytes and leaves
            // their removal to the trim below.
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.None };
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);

            // Without padding removal the plain text is never longer than the cipher text, so this
            // buffer is large enough.
            var plainTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();

            // Any trailing U+0000 characters that belonged to the original text are removed as
            // well.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }


    }
}

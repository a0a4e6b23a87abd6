namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// AES encryption/decryption provider.
    /// </summary>
    public static class AesEncryption
    {
        /// <summary>
        /// Decrypts the specified string.
        /// </summary>
        /// <param name="cipherText">The cipher text.</param>
        /// <param name="password">The password.</param>
        /// <param name="salt">The salt.</param>
        /// <returns></returns>
        public static string Decrypt(string cipherText, string password, string salt = "LAu8ch3R")
        {
            if(string.IsNullOrEmpty(cipherText))
            {
                return string.Empty;
            }
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
            byte[] ciphertextBytes = Convert.FromBase64String(cipherText);

            // Remove the IV from the cipher text
            byte[] cipherBytes = new byte[ciphertextBytes.Length - 16];

            // Setup the decryptor
            int bytesDecrypted;
            using (AesManaged aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;

                // Generate the salted key
                Rfc2898DeriveBytes keygen = new Rfc2898DeriveBytes(password, saltBytes, 1000);
                aes.Key = keygen.GetBytes(aes.KeySize / 8);

                // Extract the IV from the beginning of the cipher text
                byte[] iv = new byte[16];
                using (MemoryStream msDecrypt = new MemoryStream(ciphertextBytes))
                {
                    msDecrypt.Read(iv, 0, 16);
                    aes.IV = iv;
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, aes.CreateDecryptor(), CryptoStreamMode.Read))
                    {
                        bytesDecrypted = csDecrypt.Read(cipherBytes, 0, cipherBytes.Length);
                    }
                }
            }

            return Encoding.UTF8.GetString(cipherBytes, 0, bytesDecrypted);
        }

        /// <summary>
        /// Encrypts the specified string.
        /// </summary>
        /// <param name="plainText">The plain text.</param>
        /// <param name="password">The password.</param>
        /// <param name="salt">The salt.</param>
        /// <returns></returns>
        public static string Encrypt(string plainText, string password, string salt = "LAu8ch3R")
        {
            if(string.IsNullOrEmpty(plainText))
            {
                return string.Empty;
            }
            byte[] saltBytes = Encoding.UTF8.GetBytes(salt);
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            byte[] encryptedBytes;
            using (var aes = new AesManaged())
            {
                aes.KeySize = 256;
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;

                // Generate a salted key using PDBKDF2.
                Rfc2898DeriveBytes keygen = new Rfc2898DeriveBytes(password, saltBytes, 1000);
                aes.Key = keygen.GetBytes(aes.KeySize / 8);

                // Generate IV with a cryptographically secure random number generator
                aes.GenerateIV();

                // Encrypt the plain text
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // Write the IV to the beginning of the file
                    msEncrypt.Write(aes.IV, 0, 16);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(plainTextBytes, 0, plainTextBytes.Length);
                        csEncrypt.FlushFinalBlock();
                    }

                    encryptedBytes = msEncrypt.ToArray();
                }
            }

            return Convert.ToBase64String(encryptedBytes);
        }
    }
}

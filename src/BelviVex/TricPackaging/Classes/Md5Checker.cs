/*
 * Computes the MD5 of a file's bytes as a hex string and compares it with an expected checksum.
 * One hash instance is reused across calls and released by Dispose.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public class Md5Checker : IDisposable
    {
        private readonly MD5 md5;

        public Md5Checker()
        {
            this.md5 = MD5.Create();
        }

        public void Dispose()
        {
            this.md5.Dispose();
        }

        public bool IsMd5Fine(string filePath, string checksum)
        {
            // The hash becomes uppercase hex without dashes, e.g. bytes 0A FF give "0AFF", and is
            // compared ignoring case, so a lowercase checksum also matches.
            return string.Equals(BitConverter.ToString(this.ComputeHashValue(filePath)).Replace("-", string.Empty), checksum, StringComparison.OrdinalIgnoreCase);
        }

        public string GetFileMd5(string filePath)
        {
            return BitConverter.ToString(this.ComputeHashValue(filePath)).Replace("-", string.Empty);
        }

        private byte[] ComputeHashValue(string filePath)
        {
            using (Stream stream = File.OpenRead(filePath))
            {
                return this.md5.ComputeHash(stream);
            }
        }
    }
}

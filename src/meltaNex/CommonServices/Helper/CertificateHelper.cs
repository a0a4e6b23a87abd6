/*
 * Finds a certificate file, checks the file's bytes against a fixed checksum, and loads the
 * certificate once per instance. GetPublicCertificate tries the given path first, then the same
 * file name beside the executing assembly, then in the current working directory.
 * ValidateCertificate hashes the file with CalculateCheckSum, rearranges the hex string with
 * DecryptWord, and compares the result with a constant. A file that is missing or fails that
 * comparison leads to CipheringNotValidCertificateException, as does a file that cannot be parsed.
 * A loaded certificate is cached in the instance field.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    /// <summary>
    /// Helper class for the certification
    /// </summary>
    internal class CertificateHelper
    {
        #region Fields

        /// <summary>
        /// Holds the loaded public certificate
        /// </summary>
        private X509Certificate2 certificate;

        #endregion

        /// <summary>
        /// Retrieves the public certificate stored in the component base directory
        /// </summary>
        /// <param name="certPath">Full path of the certificate</param>
        /// <param name="certFileName">File name of the certificate</param>
        /// <returns>X509Certificate2</returns>
        internal X509Certificate2 GetPublicCertificate(string certPath, string certFileName)
        {
            // After the first successful load, later calls return the cached certificate and
            // ignore their arguments.
            if (this.certificate != null)
            {
                return this.certificate;
            }

            // First determine file path from DLL executing path
            if (!File.Exists(certPath))
            {
                // When the directory of the assembly cannot be determined, certPath is left
                // unchanged and the working-directory fallback below is tried.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (dir != null)
                {
                    certPath = Path.Combine(dir, certFileName);
                }
            }

            // If file doesn't exist - get current working directory and file
            if (!File.Exists(certPath))
            {
                // Only certFileName is reused here; if this file is also missing, the File.Exists
                // check below fails and "Certificate not found." is thrown.
                certPath = Path.Combine(Directory.GetCurrentDirectory(), certFileName);
            }

            // Validation opens and hashes the file on its own before the certificate is
            // constructed, so only files that match the checksum are parsed.
            if (File.Exists(certPath) && ValidateCertificate(certPath))
            {
                try
                {
                    // Parsing errors are rethrown wrapped, with the original exception kept as the
                    // inner exception.
                    this.certificate = new X509Certificate2(certPath);
                }
                catch (CryptographicException exception)
                {
                    throw new CipheringNotValidCertificateException("Certificate invalid, see inner exception for details.", exception);
                }

                return this.certificate;
            }

            // Thrown both when no file exists and when the checksum comparison fails, so a changed
            // file is also reported as not found.
            throw new CipheringNotValidCertificateException("Certificate not found.");
        }


        #region Methods

        /// <summary>
        /// Global certificate validation based on a checksum of the certificate file
        /// </summary>
        /// <param name="certPath">Path to certificate</param>
        /// <returns>Returns true if validation succeed</returns>
        private static bool ValidateCertificate(string certPath)
        {
            // GetPublicCertificate only calls this after File.Exists succeeded, so this branch
            // guards direct calls with an empty path.
            if (string.IsNullOrEmpty(certPath))
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "CertificateHelper.ValidateCertificate", "Certificate file not found (path: " + certPath + ")", EventKind.Technical, LogLevel.Error);
                }

                return false;
            }

            FileStream fileStream = null;

            // Unlike Java the order of eatch catch-block is relevant!
            try
            {
                // Opened read-only with FileShare.Read and an 8192-byte buffer, so other readers
                // can still open the file meanwhile.
                fileStream = new FileStream(certPath, FileMode.Open,
                    FileAccess.Read, FileShare.Read, 8192);

                // The hash covers the whole file from its start, so changing any single byte
                // changes the checksum.
                string checksum = CalculateCheckSum(fileStream);

                // The checksum is rearranged by DecryptWord and then compared with the constant
                // using ordinal string equality; any difference gives false.
                return DecryptWord(checksum) ==
                       "ba0ed5bad5d5bd5b32ed5ed5527ed7edd697e97ef2d97d970d0d90d90d92520d20d20dd6f20f20f20f20326f26f26f26f2d6d6fd6fd6fd6fd6f2d2d62d62d62d62d62d62d63252d52d52d52d52d52d52d52d52d252522522522522522522522522522522522522522523232532532532532532532532532532532532532532532532532532532532532532532532532532532532532c3";
            }
            catch (FileNotFoundException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0127, "CertificateHelper.ValidateCertificate", "Certificate file not found (path: " + certPath + "). Server Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (DirectoryNotFoundException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0127, "CertificateHelper.ValidateCertificate", "Certificate file not found (path: " + certPath + "). Server Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (PathTooLongException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0128, "CertificateHelper.ValidateCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (IOException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0117, "CertificateHelper.ValidateCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (System.Security.SecurityException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0131, "CertificateHelper.ValidateCertificate", "Caller does not have required permission" + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0136, "CertificateHelper.ValidateCertificate", "Access to file not permitted by OS" + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is ArgumentOutOfRangeException || exception is ArgumentException)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "CertificateHelper.ValidateCertificate", "ArgumentException: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is ObjectDisposedException || exception is InvalidOperationException)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0001, "CipherCommunication.ValidateCertificate", "Unknown Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            finally
            {
                // The stream is released on every path, including after a successful comparison
                // has already set the return value.
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }

            // Reached only after one of the caught exceptions; every case has already been logged.
            return false;
        }

        /// <summary>
        /// Creating a md5 checksum out of the certificate
        /// </summary>
        /// <param name="fileStream">Certificate as filestream</param>
        /// <returns>Returns checksum out of certificate as string</returns>
        private static string CalculateCheckSum(FileStream fileStream)
        {
            string md5;

            using (MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider())
            {
                // ComputeHash reads the stream from its current position to the end and also
                // stores the result in the Hash property used on the next line.
                MD5.ComputeHash(fileStream);
                // BitConverter produces text like "0A-1B-…"; removing the dashes and lowercasing
                // gives a 32-character lowercase hex string.
                md5 = BitConverter.ToString(MD5.Hash).Replace("-", String.Empty).ToLower();
            }

            return md5;
        }

        /// <summary>
        /// De-crypt a word
        /// </summary>
        /// <param name="word">Text to be dismantled encrypted</param>
        /// <returns>Returns decrypted string</returns>
        private static string DecryptWord(string word)
        {
            string dec = string.Empty;

            // The outer loop runs i from half the length down to 1, which is 16 down to 1 for a
            // 32-character checksum. An empty word skips the loop and yields an empty string.
            // Traced example: "abcdef" gives "de" and "ab" for i=3, "cde" and "bc" for i=2, and
            // "bcd", "bcd", "bc" and "ab" for i=1, joined as "deabcdebcbcdbcdbcab".
            for (int i = word.Length / 2; i > 0; i--)
            {
                // For each i, l starts three characters before the end of the word and moves back
                // by i until it drops below zero.
                int l = word.Length - 3;

                while (l >= 0)
                {
                    if (i < l)
                    {
                        // While i is below l, three characters are taken starting at i, not at l,
                        // so the same slice repeats for each such l.
                        dec = dec + word.Substring(i, 3);
                    }
                    else
                    {
                        // Once l is at or below i, two characters are taken at position l instead.
                        dec = dec + word.Substring(l, 2);
                    }

                    l = l - i;
                }
            }

            return dec;
        }

        #endregion
    }
}

/*
 * Checks whether a dealer, given as a DPNR and an outlet number, appears in an XML list of MD5
 * hashes, and separately verifies the XML signature of such a list against an RSA certificate
 * embedded as a resource in the executing assembly. IsInWhiteList pads the outlet number with
 * AddLeadingZeros, joins it to the DPNR with a hyphen, and hashes the result to lowercase hex with
 * GetMd5Hash. It then compares that hash with the text of each child of the root element.
 * IsWhiteListSignatureValid gets the certificate from GetCertificate and checks the document's
 * single Signature element with it. The two checks are independent of each other. Failures they
 * catch are logged through Logger when an instance exists, and reported as false, null or an empty
 * string instead of an exception.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    /// <summary>
    /// This helper class can be used to calculate the hash value and validate the signature of a white list.
    /// </summary>
    internal static class ActivationCertificateHelper
    {
        #region [Methods]

        /// <summary>
        /// This method checks if a supplied dealer is within the given white list. The dealer is represented by the
        /// DPNR and Location number.
        /// </summary>
        /// <param name="xmlFileName">file name of white list xml file.</param>
        /// <param name="dpnr">DPNR of the dealer</param>
        /// <param name="outletNo">Location number of the dealer.</param>
        /// <returns>True if it is within the white list, false if not.</returns>
        internal static bool IsInWhiteList(string xmlFileName, string dpnr, string outletNo)
        {
            try
            {
                // The padded value is what gets hashed, so list entries must be built from it:
                // dpnr "D1" with outlet "5" hashes "D1-05", and a null or empty outlet becomes
                // "00"; "123" stays unchanged.
                outletNo = AddLeadingZeros(outletNo);

                // PreserveWhitespace keeps the whitespace between elements as child nodes of the
                // root. Their InnerText is blank, so they never equal a hash.
                var xmlDoc = new XmlDocument { PreserveWhitespace = true };
                // A malformed file throws XmlException; missing files, bad paths and access
                // problems throw the IO, argument and security exceptions caught below.
                xmlDoc.Load(xmlFileName);

                // Guards against a document without a root element. The case is logged only as a
                // warning, and the dealer counts as not listed.
                if (xmlDoc.DocumentElement == null)
                {
                    // Logger.Instance may return null; logging is then skipped, but the result is
                    // unaffected.
                    var logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "ActivationCertificateHelper.IsInWhiteList", xmlFileName + " can not be read", EventKind.Technical, LogLevel.Warning);
                    }
                    return false;
                }

                // Only direct children of the root are compared, by their whole InnerText, exactly
                // and case-sensitively. Because GetMd5Hash emits lowercase hex, entries must be
                // lowercase too. A null dpnr still hashes, because concatenation turns it into an
                // empty string: a null dpnr with outlet "7" hashes "-07".
                if (xmlDoc.DocumentElement.ChildNodes.Cast<XmlNode>().Any(node => node.InnerText == GetMd5Hash(dpnr + "-" + outletNo)))
                {
                    return true;
                }
            }
            catch (XmlException exception)
            {
                // Raised by Load for XML that is not well formed.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0132, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is ArgumentException)
            {
                // Raised for example by Load for an empty or invalid path string.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0136, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (NotSupportedException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0145, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (System.Security.SecurityException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0131, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException)
            {
                // These are subclasses of IOException, so they are caught before the general
                // IOException handler and logged with their own event id.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0127, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (PathTooLongException exception)
            {
                // Also an IOException subclass; it must stay above the IOException catch to keep
                // its separate event id.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0128, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (IOException exception)
            {
                // Any remaining IO failure while reading the file, such as a sharing conflict.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0117, "ActivationCertificateHelper.IsInWhiteList", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            // Reached when no child matches or after any of the caught exceptions; exception types
            // not listed above propagate to the caller.
            return false;
        }

        /// <summary>
        /// This method reads an embedded public certificate file.
        /// </summary>
        /// <param name="name">Name to identify certificate file name. </param>
        /// <returns>The public certificate.</returns>
        private static X509Certificate2 GetCertificate(string name)
        {
            // Two variables keep ownership clear. cert holds the object while it is being
            // imported, so the finally block disposes it if Import throws; certificate only
            // receives it after a successful import.
            X509Certificate2 certificate = null;
            X509Certificate2 cert = null;

            // The resource is looked up in the assembly that contains this code, not in the
            // caller's assembly.
            Assembly assembly = Assembly.GetExecutingAssembly();
            try
            {
                // The resource name is the fixed namespace prefix plus name plus ".crt": name
                // "Root" looks up "IXVIVAN.meltaNex.CommonServices.Root.crt". A missing resource
                // gives a null stream, and the method then returns null without logging.
                using (var certStream = assembly.GetManifestResourceStream("IXVIVAN.meltaNex.CommonServices." + name + ".crt"))
                {
                    if (certStream != null)
                    {
                        // The buffer is sized from the stream length and filled one byte per
                        // ReadByte call.
                        var publicCert = new byte[certStream.Length];
                        for (int i = 0; i < certStream.Length; i++)
                        {
                            publicCert[i] = (byte)certStream.ReadByte();
                        }

                        cert = new X509Certificate2();
                        // Create X509Certificate using only the public key file.
                        cert.Import(publicCert);

                        // Ownership moves to the returned variable. Clearing cert stops the
                        // finally block from disposing the certificate being returned.
                        certificate = cert;
                        cert = null;
                    }
                }
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is ArgumentException) 
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "ActivationCertificateHelper.GetCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is FileLoadException || exception is FileNotFoundException)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0127, "ActivationCertificateHelper.GetCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (BadImageFormatException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0129, "ActivationCertificateHelper.GetCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (ObjectDisposedException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0140, "ActivationCertificateHelper.GetCertificate", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            finally
            {
                // Non-null only when Import or a step before the hand-over threw, so only a
                // half-built certificate is disposed here.
                if (cert != null)
                {
                    cert.Dispose();
                }
            }

            // Null when the resource is missing or a listed exception was caught. A
            // CryptographicException from Import is not caught here; it reaches
            // IsWhiteListSignatureValid, which logs it and returns false.
            return certificate;
        }

        /// <summary>
        /// This method loads a xml white list file and validates its signature.
        /// </summary>
        /// <param name="xmlFileName">File path of the xml white list file.</param>
        /// <param name="name">Name to identify certificate file name.</param>
        /// <returns>True if it checks out, false in any other case.</returns>
        internal static bool IsWhiteListSignatureValid(string xmlFileName, string name)
        {
            try
            {
                // A null certificate skips verification, and the method falls through to return
                // false.
                var cert = GetCertificate(name);
                if (cert != null)
                {
                    // This document is loaded without PreserveWhitespace, unlike the one in
                    // IsInWhiteList, so the signature is checked against the document as parsed
                    // here.
                    var doc = new XmlDocument();
                    doc.Load(xmlFileName);
                    var signedXml = new SignedXml(doc);
                    // Matches elements by qualified name anywhere in the document. Zero matches or
                    // more than one match means false, with nothing logged.
                    XmlNodeList nodeList = doc.GetElementsByTagName("Signature");
                    if (nodeList.Count == 1)
                    {
                        // Loading the signature framework in document.
                        signedXml.LoadXml((XmlElement)nodeList[0]);

                        // CheckSignature verifies the signature value with the certificate's
                        // public key and recomputes the digests of the signed references. Any
                        // change to the signed content therefore yields false.
                        return signedXml.CheckSignature((RSACryptoServiceProvider)cert.PublicKey.Key);
                    }
                }
            }
            catch (XmlException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0132, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is ArgumentException)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0136, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (NotSupportedException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0145, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (System.Security.SecurityException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0131, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (Exception exception) when (exception is FileNotFoundException || exception is DirectoryNotFoundException) 
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0127, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (PathTooLongException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0128, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (IOException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0117, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (CryptographicException exception)
            {
                // Covers failures from the certificate import in GetCertificate as well as errors
                // during signature verification itself.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0010, "ActivationCertificateHelper.IsWhiteListSignatureValid", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            // False is also the result when there is no certificate or not exactly one Signature
            // element.
            return false;
        }

        /// <summary>
        /// This method converts a string input to an MD5 hash string.
        /// </summary>
        /// <param name="input">The string that should be converted.</param>
        /// <returns>The MD5 hash to the input.</returns>
        private static string GetMd5Hash(string input)
        {
            // A null input yields an empty string rather than the hash of an empty string.
            if (input == null)
            {
                return string.Empty;
            }

            // Declared outside the try block so the finally block can dispose it whichever path is
            // taken.
            MD5 md5 = null;

            try
            {
                // Create a new instance of the MD5 object.
                md5 = MD5.Create();

                // Convert the input string to a byte array and compute the hash.
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));

                // Create a new Stringbuilder to collect the bytes and create a string.
                var stringBuilder = new StringBuilder();

                // Loop through each byte of the hashed data and format each one as a hexadecimal string.
               
                foreach ( var value in data)
                {
                    // "x2" writes each byte as two lowercase hex digits, for example 0x0A as "0a".
                    // The 16 MD5 bytes therefore become a 32-character string.
                    stringBuilder.Append(value.ToString("x2"));
                }

                // Return the hexadecimal string.
                return stringBuilder.ToString();
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is ArgumentOutOfRangeException)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0123, "ActivationCertificateHelper.GetMd5Hash", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (System.Reflection.TargetInvocationException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0141, "ActivationCertificateHelper.GetMd5Hash", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (ObjectDisposedException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0140, "ActivationCertificateHelper.GetMd5Hash", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (EncoderFallbackException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0139, "ActivationCertificateHelper.GetMd5Hash", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (FormatException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0129, "ActivationCertificateHelper.GetMd5Hash", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            finally
            {
                // Runs whether hashing succeeded or failed, so the hash object is released on
                // every path.
                if (md5 != null)
                {
                    md5.Dispose();
                }
            }
            // Return empty string in a faulty case.
            return string.Empty;
        }

        /// <summary>
        /// Pads the given value with leading zeros to a length of at least two characters.
        /// </summary>
        /// <param name="value">The value to pad; null is treated as empty.</param>
        /// <returns>The padded value.</returns>
        private static string AddLeadingZeros(string value)
        {
            // Null is turned into an empty string, so PadLeft cannot fail and null yields "00".
            value = value ?? string.Empty;
            // PadLeft only adds characters up to a total width of two: "7" becomes "07", and
            // longer values are returned unchanged.
            return value.PadLeft(2, '0');
        }
        #endregion
    }
}

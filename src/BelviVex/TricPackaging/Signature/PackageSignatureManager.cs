using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using IXVIVAN.BelviVex.TricLogging;
using Microsoft.Win32;

namespace IXVIVAN.BelviVex.TricPackaging.Signature
{
    /// <summary>
    /// Checks and creates signatures on OPC (System.IO.Packaging) packages and checks Authenticode
    /// signatures on installer files. A signer is accepted only when its public key matches the key
    /// embedded in this assembly.
    /// </summary>
    public class PackageSignatureManager
    {
        /// <summary>
        /// Static, so every instance shares one lock and package signature checks run one at a time
        /// across the process.
        /// </summary>
        private static readonly object signatureLock = new object();

        /// <summary>
        /// Returns true only when the package is signed, every signature verifies, and a signer
        /// whose issuer contains the expected group name also has the embedded public key.
        /// Exceptions are logged and reported as false, not rethrown.
        /// </summary>
        public bool CheckPackageSignature(ZipPackage package)
        {
            var result = true;
            lock (signatureLock)
            {
                try
                {
                    TricLogger.Info("PackageSignatureManager.CheckPackageSignature()", "CheckFileSignature.CheckSignatureByFileName");

                    var signatureManager = new PackageDigitalSignatureManager(package);

                    X509Certificate packageSignatureCertificate = default;

                    if (!signatureManager.IsSigned)
                    {
                        TricLogger.Warning("PackageSignatureManager.CheckPackageSignature()",
                            "package {0} is not signed", package.PackageProperties.Title);

                        return false;
                    }

                    // False means certificates are not checked against a trust chain here; trust
                    // rests only on the public key comparison further down.
                    var verifyResult = signatureManager.VerifySignatures(false);
                    if (verifyResult != VerifyResult.Success)
                    {
                        TricLogger.Warning("PackageSignatureManager.CheckPackageSignature()",
                            "signature verification of package {0} failed: {1}", package.PackageProperties.Title, verifyResult);

                        return false;
                    }

                    // Only the first signature whose issuer matches is used. Other matching
                    // signers are never looked at, even when the first one fails the key check.
                    foreach (var packageSignature in signatureManager.Signatures)
                    {
                        if (packageSignature.Signer.Issuer.Contains("IXVIVAN Group ISTA"))
                        {
                            packageSignatureCertificate = packageSignature.Signer;
                            break;
                        }
                    }

                    // Both conditions are needed: the issuer text alone can be chosen by whoever
                    // made the certificate, so the public key comparison decides.
                    if (packageSignatureCertificate != null && CheckCertificateValidity(packageSignatureCertificate))
                    {
                        TricLogger.Info("PackageSignatureManager.CheckPackageSignature()", "verified signature is Successful");
                    }
                    else
                    {
                        TricLogger.Warning("PackageSignatureManager.CheckPackageSignature()", "no valid certificate found");
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    result = false;
                    TricLogger.ErrorException("PackageSignatureManager.CheckPackageSignature()", exception);
                }
            }

            return result;
        }

        /// <summary>
        /// Opens the file read-write and signs it in place. Returns false when the package or
        /// certificate is null or signing fails. A file that is not a zip package opens as null and
        /// so gives false.
        /// </summary>
        public bool CreateDigitalSignature(string packageFileName)
        {
            using (var package = Package.Open(packageFileName, FileMode.Open, FileAccess.ReadWrite) as ZipPackage)
            {
                var certificate = GetCertificateFromAssembly();
                return SignAllPackageParts(package, certificate) != null;
            }
        }

        /// <summary>
        /// Reads the Authenticode signer of the file and accepts it only if its public key matches
        /// the embedded key. Any exception, including an unsigned file on platforms where the call
        /// throws, gives false.
        /// </summary>
        public bool CheckMsiSignature(string packageFileName)
        {
            try
            {
                TricLogger.Info("PackageSignatureManager.CheckMsiSignature()", "Verifying Signature of {0}", packageFileName);
                var certificate = X509Certificate.CreateFromSignedFile(packageFileName);
                if (certificate == null)
                {
                    TricLogger.Warning("PackageSignatureManager.CheckMsiSignature()", "The MSI package {0} is not signed", packageFileName);
                    return false;
                }

                if (!CheckCertificateValidity(certificate))
                {
                    TricLogger.Warning("PackageSignatureManager.CheckMsiSignature()", "Error by checking the signature of this MSI package {0}", packageFileName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                TricLogger.WarningException("PackageSignatureManager.CheckMsiSignature()", ex);
                return false;
            }

            TricLogger.Info("PackageSignatureManager.CheckMsiSignature()", "Signature is valid");
            return true;
        }

        /// <summary>
        /// Signs every non-relationship part, the origin's relationship part and the origin itself,
        /// plus every package-level relationship by Id. Returns null on bad input or any signing
        /// failure, after logging it.
        /// </summary>
        private PackageDigitalSignature SignAllPackageParts(ZipPackage package, X509Certificate x509Certificate)
        {
            PackageDigitalSignature packageSignature = default;

            if (package == null || x509Certificate == null)
            {
                return null;
            }

            var signatureManager = new PackageDigitalSignatureManager(package);

            // Embeds the certificate in the signature part so a verifier can read the signer
            // without a certificate store.
            signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;

            var urisToSign = new List<Uri>();

            foreach (var part in package.GetParts())
            {
                // Relationship parts are left out of the URI list because the relationships are
                // covered by the selectors below.
                if (PackUriHelper.IsRelationshipPartUri(part.Uri) == false)
                {
                    urisToSign.Add(part.Uri);
                }
            }

            // The origin's relationship part and the origin are added on top, so signing covers
            // the signature origin as well.
            urisToSign.Add(PackUriHelper.GetRelationshipPartUri(signatureManager.SignatureOrigin));

            // Add the signature origin value.
            urisToSign.Add(signatureManager.SignatureOrigin);

            var relationshipsToSign = new List<PackageRelationshipSelector>();

            // Only package-level relationships are selected; relationships that belong to
            // individual parts are not.
            foreach (var relationship in package.GetRelationships())
            {
                relationshipsToSign.Add(new PackageRelationshipSelector(relationship.SourceUri,
                    PackageRelationshipSelectorType.Id, relationship.Id));
            }

            try
            {
                // The overload that takes relationship selectors is used only when at least one
                // relationship exists.
                packageSignature = relationshipsToSign.Count <= 0 ? signatureManager.Sign(urisToSign, x509Certificate) :
                    signatureManager.Sign(urisToSign, x509Certificate, relationshipsToSign);

                TricLogger.Info("PackgeSignatureManager.SignAllPackageParts()",
                    "package is successfully signed by {0}", packageSignature.Signer.Issuer);
            }
            catch (System.Security.Cryptography.CryptographicException ce)
            {
                TricLogger.Error("PackgeSignatureManager.SignAllPackageParts()",
                    "Can not Sign Package due to {0} .\nNo Digital Certificates Available", ce.Message);
                TricLogger.ErrorException("PackgeSignatureManager.SignAllPackageParts()", ce);
            }
            catch (Exception exception)
            {
                TricLogger.Error("PackgeSignatureManager.SignAllPackageParts()",
                    "Error by signing the package due to {0}", exception.Message);
                TricLogger.ErrorException("PackgeSignatureManager.SignAllPackageParts()", exception);
            }

            return packageSignature;
        }


        /// <summary>
        /// Loads the first manifest resource whose name contains "ISTA.pfx" and opens it with a
        /// password read from the registry. If no such resource exists, stream stays null and
        /// reading its Length throws.
        /// </summary>
        private X509Certificate GetCertificateFromAssembly()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            Stream stream = null;

            foreach (var resourceName in executingAssembly.GetManifestResourceNames())
            {
                if (resourceName.Contains("ISTA.pfx"))
                {
                    stream = executingAssembly.GetManifestResourceStream(resourceName);
                    break;
                }
            }

            byte[] data = new byte[stream.Length];
            // One Read call is assumed to fill the whole buffer. Its return value is not checked.
            stream.Read(data, 0, data.Length);

            var privatKey = GetPrivateKeyFromRegistry("IXVIVAN.Rheingold.Package.Key");
            return new X509Certificate(data, privatKey);
        }


        /// <summary>
        /// Reads a string value from HKLM. Returns null when the key or value is missing or the
        /// value is not a string.
        /// </summary>
        private string GetPrivateKeyFromRegistry(string keyName)
        {
            var subKey = @"Software\IXVIVAN\ISPI\TRIC\Packer";
            object value = null;

            var key = Registry.LocalMachine.OpenSubKey(subKey);

            if (key != null)
            {
                value = key.GetValue(keyName, null);
                key.Close();
            }

            return value as string;
        }

        /// <summary>
        /// Returns the embedded public key resource as uppercase hex with no separators, e.g. bytes
        /// 0x0A 0xFF give "0AFF". This matches the format of X509Certificate.GetPublicKeyString.
        /// </summary>
        private string GetPublicKey()
        {
            TricLogger.Info("PackgeSignatureManager.GetPublicKey()",
                    "Getting the public Key from the Assembly");

            var executingAssembly = Assembly.GetExecutingAssembly();

            Stream stream = executingAssembly.GetManifestResourceStream(
                executingAssembly.GetManifestResourceNames()
                .Where(item => item.Contains("ISTAPublicKey.snk"))
                .FirstOrDefault());

            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, data.Length);
            var publicKey = BitConverter.ToString(data).Replace("-", string.Empty);
            TricLogger.Info("PackgeSignatureManager.GetPublicKey()",
                    "Public Key successfully read from the Assembly");

            return publicKey;
        }


        /// <summary>
        /// Compares the certificate's hex public key with the embedded key character by character.
        /// An empty embedded key always fails.
        /// </summary>
        private bool CheckCertificateValidity(X509Certificate packageSignatureCertificate)
        {
            TricLogger.Info("PackgeSignatureManager.CheckCertificateValidity()",
                    "Checking the public Key from the Certificate");

            var result = false;
            var publicKey = GetPublicKey();
            if (!string.IsNullOrEmpty(publicKey) && Enumerable.SequenceEqual(packageSignatureCertificate.GetPublicKeyString(), publicKey))
            {
                result = true;
            }

            TricLogger.Info("PackgeSignatureManager.CheckCertificateValidity()",
                    "Certificate check is {0}", result ? "successful" : "Failed");

            return result;
        }
    }
}

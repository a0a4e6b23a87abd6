/*
 * Writes a list of files into a zip package as parts and then, by default, signs the finished
 * file. In each pair, Key is the part path inside the package and Value is the source file on
 * disk. One StreamWrapper gets the total size of all sources, so progress runs once from 0 to 1
 * across the whole list. Any failure is logged and rethrown.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Packaging;
    using System.Linq;
    using System.Threading;
    using IXVIVAN.BelviVex.TricLogging;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;
    using IXVIVAN.BelviVex.TricPackaging.Signature;

    public class TricPackageCompressor
    {
        private readonly IList<KeyValuePair<string, string>> filesToAdd;

        private readonly string zipFileName;

        private object compressionLock = new object();

        public TricPackageCompressor(string zipFileName, IList<KeyValuePair<string, string>> filesToAdd)
        {
            this.zipFileName = zipFileName;
            this.filesToAdd = filesToAdd;
        }

        public void CompressFile(int compression, IProgressListener listener, CancellationToken? cancellationToken = null, bool signPackage = true)
        {
            try
            {
                // Missing files add nothing to the total. If the total comes to 0, StreamWrapper
                // falls back to each source's own length and restarts its counters for each file.
                var fileSize = GetSizeOfAllFilesToAdd(this.filesToAdd.Select(keyValuePair => keyValuePair.Value));

                var fileCopyStream = new StreamWrapper()
                {
                    AllFileSize = fileSize
                };

                // OpenOrCreate keeps parts already in an existing package; only parts with the
                // same paths are replaced.
                using (var package = (ZipPackage)Package.Open(this.zipFileName, FileMode.OpenOrCreate))
                {
                    foreach (var fileToAdd in this.filesToAdd)
                    {
                        // Cancellation is checked only between files, never during a copy.
                        if (cancellationToken.HasValue)
                        {
                            cancellationToken.Value.ThrowIfCancellationRequested();
                        }

                        // A key such as "data/a.xml" becomes the part URI "/data/a.xml"; a key
                        // that is not a relative path throws.
                        var partUri = PackUriHelper.CreatePartUri(new Uri(fileToAdd.Key, UriKind.Relative));
                        if (package.PartExists(partUri))
                        {
                            package.DeletePart(partUri);
                        }

                        // Every part gets the content type "text/xml", whatever the source file
                        // holds.
                        var compressionOption = (CompressionOption)compression;
                        var part = package.CreatePart(partUri, "text/xml", compressionOption);

                        // A source that was missing when the sizes were summed fails here with
                        // FileNotFoundException.
                        using (var fileStream = new FileStream(fileToAdd.Value, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (Stream destinationStream = part?.GetStream())
                            {
                                fileCopyStream.CopyStream(fileStream, destinationStream, listener);
                            }
                        }
                    }
                }

                // Signing runs after the using block has closed the package, so the signature
                // manager opens the saved file by name.
                if (signPackage)
                {
                    var packageSignatureManager = new PackageSignatureManager();
                    packageSignatureManager.CreateDigitalSignature(this.zipFileName);
                }
            }
            catch (Exception exception)
            {
                TricLogger.ErrorException("TricPackageCompressor.CompressFile", exception);
                throw;
            }
        }

        private static long GetSizeOfAllFilesToAdd(IEnumerable<string> files)
        {
            long result = 0;
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    result += new FileInfo(file).Length;
                }
            }

            return result;
        }
    }
}

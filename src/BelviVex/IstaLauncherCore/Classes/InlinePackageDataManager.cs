/*
 * Decodes a package's Base64 inline data and writes it as a .zip file, named after the package,
 * into the folder given at construction. Both overloads build the path, log it, decode the data
 * and write it. Only the listener overload reports progress, and only after the write succeeds.
 * Any failure is logged and swallowed, so callers get no exception and no file; this includes an
 * inline type that is rejected while the file name is built.
 */
using System;
using System.IO;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class InlinePackageDataManager
    {
        /// <summary>
        /// Target folder for every written file; it is combined with the package name and the
        /// extension from GetFileFormat.
        /// </summary>
        private readonly string destinationFolder;

        internal InlinePackageDataManager(string destinationFolder)
        {
            this.destinationFolder = destinationFolder;
        }

        public void WriteDataToFile(IIstaPackage package, IProgressListener listener)
        {
            try
            {
                var zipFile = Path.Combine(destinationFolder, package.PackageName + GetFileFormat(package.Type.InlineType));
                TricLogger.Info(nameof(InlinePackageDataManager) + ".WriteDataToFile()", "Writing inline data to {0} ...", zipFile);
                var binaryData = Convert.FromBase64String(package.Data);
                File.WriteAllBytes(zipFile, binaryData);
                listener?.NotifyAboutProgressChanged(1);
            }
            catch (Exception ex)
            {
                TricLogger.ErrorException(nameof(InlinePackageDataManager) + ".WriteDataToFile()", ex);
            }
        }

        public void WriteDataToFile(IIstaPackage package)
        {
            try
            {
                var zipFile = Path.Combine(destinationFolder, package.PackageName + GetFileFormat(package.Type.InlineType));
                TricLogger.Info(nameof(InlinePackageDataManager) + ".WriteDataToFile()", "Writing inline data to {0} ...", zipFile);
                var binaryData = Convert.FromBase64String(package.Data);
                File.WriteAllBytes(zipFile, binaryData);
            }
            catch (Exception ex)
            {
                TricLogger.ErrorException(nameof(InlinePackageDataManager) + ".WriteDataToFile()", ex);
            }
        }

        private string GetFileFormat(InlinePackageType? inlineType)
        {
            // Only ExecutionBreak is accepted; null or any other type throws. Because this runs
            // while the path is built, nothing is decoded or written in that case.
            if(inlineType == null || inlineType != InlinePackageType.ExecutionBreak) throw new ArgumentException("Invalid inline type.");
            return ".zip";
        }
    }
}

/*
 * Installs an inline package by unpacking its zip file into an installation folder.
 * DoInlinePackageInstallation builds the source path from the package name and an extension chosen
 * by the inline type, and only ExecutionBreak maps to ".zip". It then checks that the file exists.
 * PrepareInstallationFolder empties or creates the target and grants Everyone inherited full
 * control. Any exception from these steps is wrapped in InstallationException with only its
 * message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    public class InlineInstallationTaskHelper
    {
        private readonly string installationFolderPath;
        private readonly IIstaPackage package;
        private readonly string sourceFolder;

        public InlineInstallationTaskHelper(IIstaPackage package, string sourceFolder, string installationFolder)
        {
            this.package = package;
            this.sourceFolder = sourceFolder;
            installationFolderPath = installationFolder;
        }

        public void DoInlinePackageInstallation()
        {
            try
            {
                var filePath = GetSourceFilePath();

                // A missing file is also re-wrapped by the catch below, so callers see
                // InstallationException, not MissingPackageException.
                if (!File.Exists(filePath))
                    throw new MissingPackageException(package);

                PrepareInstallationFolder();

                // For an unsupported type the extension is null, so the path is just the package
                // name. IsZipFile normally rejects that, and nothing is installed without an
                // error.
                if (IsZipFile(filePath))
                {
                    // The target was emptied first, which matters because ExtractToDirectory
                    // throws when a file it would write already exists.
                    ZipFile.ExtractToDirectory(filePath, installationFolderPath);
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; the original exception type and stack trace are lost.
                throw new InstallationException(package, ex.Message);
            }
        }

        /// <summary>
        /// Cleans depth-first: subfolders are cleaned first, then this folder's files. A file that
        /// cannot be deleted is logged and skipped. A folder is removed only if it ends up with no
        /// files and no subfolders, which can include the root itself.
        /// </summary>
        private void CleanPreviousFilesInInstallationDirectory(string folderToCleanPath)
        {
            var folderInfo = new DirectoryInfo(folderToCleanPath);

            if (folderInfo.GetDirectories() != null && folderInfo.GetDirectories().Length > 0)
            {
                foreach (var item in folderInfo.GetDirectories())
                {
                    CleanPreviousFilesInInstallationDirectory(item.FullName);
                }
            }

            var files = folderInfo.GetFiles();
            if (files != null && files.Length > 0)
            {
                TricLogger.Info(
                    "InlineInstallationTaskHelper.CleanPreviousFilesInInstallationDirectory()",
                    "Cleaning previous files in '{0}'", folderToCleanPath);

                foreach (var item in folderInfo.GetFiles())
                {
                    try
                    {
                        item.Delete();
                    }
                    catch (Exception ex)
                    {
                        TricLogger.ErrorException(
                            "InlineInstallationTaskHelper.CleanPreviousFilesInInstallationDirectory()", ex);
                    }
                }
            }

            // A folder that still holds a file is kept, and so are all its parents because they
            // are not empty.
            var remainingFiles = folderInfo.GetFiles();
            if (remainingFiles != null && remainingFiles.Length == 0)
            {
                var remainingDirectories = folderInfo.GetDirectories();
                if (remainingDirectories != null && remainingDirectories.Length == 0) folderInfo.Delete();
            }
        }

        private string GetFileExtensionByType()
        {
            // Every other inline type is logged as unsupported and yields null.
            if (package.Type.InlineType == InlinePackageType.ExecutionBreak)
            {
                return ".zip";
            }

            TricLogger.Error("InlineInstallationTaskHelper.GetFileExtensionByType()",
                             "The type '{0}' is not supported.", package.Type.InlineType);

            return null;
        }

        private string GetSourceFileNameWithExtension()
        {
            return package.PackageName + GetFileExtensionByType();
        }

        private string GetSourceFilePath()
        {
            return Path.Combine(sourceFolder, GetSourceFileNameWithExtension());
        }

        private bool IsZipFile(string filePath)
        {
            var filePathInfo = Path.GetExtension(filePath);
            // GetExtension includes the dot, and the test is case-sensitive, so ".ZIP" does not
            // count as zip.
            return filePathInfo.EndsWith("zip");
        }

        private void PrepareInstallationFolder()
        {
            if (Directory.Exists(installationFolderPath))
            {
                CleanPreviousFilesInInstallationDirectory(installationFolderPath);
            }

            string methodName = "InlineInstallationTaskHelper.PrepareInstallationFolder()";

            // Recreates the root folder when cleanup removed it because it was left empty.
            if (!Directory.Exists(installationFolderPath))
            {
                TricLogger.Info(methodName, "Creating directary at '{0}'",
                                              installationFolderPath);

                Directory.CreateDirectory(installationFolderPath);
            }

            try
            {
                TricLogger.Info(methodName, "Try to set right Permessions to the InlinePackageFolder " +
                                                      installationFolderPath);
                var dirInfo = new DirectoryInfo(installationFolderPath);
                var ds = dirInfo.GetAccessControl();
                AclUtils.CanonicalizeDacl(ds);
                // Everyone (WorldSid) gets full control, inherited by files and subfolders.
                var everyoneFull = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                            FileSystemRights.FullControl,
                                                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                                                            PropagationFlags.None, AccessControlType.Allow);
                // ResetAccessRule removes the existing rules for Everyone before adding this one.
                ds.ResetAccessRule(everyoneFull);
                dirInfo.SetAccessControl(ds);
            }
            catch (Exception ex)
            {
                // A permission failure is only logged, and installation continues.
                TricLogger.ErrorException(methodName, ex);
            }
        }
    }
}

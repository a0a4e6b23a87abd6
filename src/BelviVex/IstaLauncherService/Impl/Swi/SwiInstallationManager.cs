/*
 * Applies a SWI data update from a source directory to a target directory, as listed in the first
 * XML description file found in the source. InstallSwiData deserializes the description and wipes
 * the target for a 'full' type. It then runs the 'pdx-bundle' package's steps in a fixed order:
 * create directories, copy, patch with xdelta, delete files, delete directories. Copied and
 * patched files are checked by MD5, and one shared filesDone list keeps progress cumulative.
 * Finally it grants Everyone read access on non-Unix platforms and may record the version in the
 * registry. Every path from the description must resolve inside its base directory.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    internal class SwiInstallationManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// A stateless reader for the description XML, kept for the lifetime of this manager.
        /// </summary>
        private readonly SwiInstallDescriptionManager installDescriptionManager;

        /// <summary>
        /// Owned by this manager and released in Dispose; it is passed to the copy and delta phases
        /// to verify each written file.
        /// </summary>
        private readonly Md5Checker md5Checker;

        /// <summary>
        /// Set near the end of a successful InstallSwiData from VersionInfo.Description; it stays
        /// null before that, or when an exception stops the run earlier.
        /// </summary>
        private string istapVersionFromDescriptionFile;

        #endregion Fields

        #region Constructors

        internal SwiInstallationManager()
        {
            installDescriptionManager = new SwiInstallDescriptionManager();
            md5Checker = new Md5Checker();
        }

        #endregion Constructors

        #region Properties

        public string EquivalentIstapVersion
        { get { return istapVersionFromDescriptionFile; } }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Call this once the manager is no longer needed, since it disposes the MD5 checker that
        /// the manager owns.
        /// </summary>
        public void Dispose()
        {
            md5Checker.Dispose();
        }

        /// <summary>
        /// Runs a whole SWI installation synchronously. Throws for null arguments, a missing source
        /// directory or description file, a missing 'pdx-bundle' package, a path outside its base,
        /// a checksum mismatch or a missing xdelta tool. Files changed before such an exception
        /// stay changed. progressListener may be null, and useMoveInsteadOfCopy moves source files
        /// into place, which consumes the source.
        /// </summary>
        internal void InstallSwiData(string swiSourceDir,
                                     string swiTargetDir,
                                     IProgressListener progressListener,
                                     bool useMoveInsteadOfCopy = false)
        {
            TricLogger.Info("SwiInstallationManager.InstallSwiData",
                            "called. Params: [swiSourceDir: '{0}', swiTargetDir: '{1}', useMoveInsteadOfCopy: {2}]",
                            swiSourceDir,
                            swiTargetDir,
                            useMoveInsteadOfCopy);

            // The current value of SWIVersionQueue is logged here, because the updated value will be saved below, if everything goes well.
            IIstaRegistryInternal istaRegistry = new IstaRegistryInternal();
            TricLogger.Info("SwiInstallationManager.InstallSwiData", "Current value SWIVersionQueue: {0}", istaRegistry.GetSWIVersionQueue());

            if (swiSourceDir == null)
            {
                throw new ArgumentNullException("swiSourceDir");
            }

            if (swiTargetDir == null)
            {
                throw new ArgumentNullException("swiTargetDir");
            }

            if (!Directory.Exists(swiSourceDir))
            {
                throw new DirectoryNotFoundException(swiSourceDir);
            }

            // Takes the first *.xml file in the source directory itself, without searching
            // subdirectories; when there are several such files, which one is used depends on the
            // order GetFiles returns.
            string pathToDescriptionFile = GetInstallationDescriptionFile(swiSourceDir);

            if (string.IsNullOrEmpty(pathToDescriptionFile))
            {
                throw new FileNotFoundException("Installation description file not found!");
            }

            ISwiInstallDescription installDescription = installDescriptionManager.Deserialize(pathToDescriptionFile);
            // VersionInfo may be null, in which case GetSwiVersionInfo logs '-'.
            TricLogger.Info("SwiInstallationManager.InstallSwiData", "Installation description (Version information): {0}", GetSwiVersionInfo(installDescription.VersionInfo));

            // A 'full' description (case ignored) replaces everything: the whole target tree is
            // deleted first, so files not listed in the description are gone afterwards. Any other
            // type updates the existing target in place.
            if (installDescription.VersionInfo != null && string.Equals("full", installDescription.VersionInfo.Type, StringComparison.OrdinalIgnoreCase) && Directory.Exists(swiTargetDir))
            {
                TricLogger.Debug("SwiInstallationManager.InstallSwiData", "SWI Full-Installation. Old SWI data ('{0}') will be removed.", swiTargetDir);
                Directory.Delete(swiTargetDir, true);
            }

            // Recreates the target after a full wipe, or creates it on a first install.
            if (!Directory.Exists(swiTargetDir))
            {
                Directory.CreateDirectory(swiTargetDir);
            }

            // Directories marked 'create' are made before any file step, so copies and patches
            // into new subfolders find their parent directory.
            CreateSwiDirectories(GetSwiDirectories(installDescription).Where(iswiDirectory => string.Equals("create", iswiDirectory.Operation, StringComparison.OrdinalIgnoreCase)), swiTargetDir);

            IEnumerable<ISwiFile> swiFiles = GetSwiFiles(installDescription);
            // Shared by all three file phases, so the fraction sent to the listener keeps rising
            // across them; the denominator is every file entry in the package.
            IList<ISwiFile> filesDone = new List<ISwiFile>();

            // Order matters: a delta may patch a file placed by a copy, and deletions come last,
            // so a delta's previous file is still present when it is read.
            PerformSwiCopy(swiFiles, swiSourceDir, swiTargetDir, useMoveInsteadOfCopy, md5Checker, progressListener, filesDone);
            PerformSwiDelta(swiFiles, swiSourceDir, swiTargetDir, md5Checker, progressListener, filesDone);
            PerformSwiDelete(swiFiles, swiTargetDir, progressListener, filesDone);

            // Directory deletions come after all file steps and remove whole subtrees, including
            // any files just written into them.
            DeleteSwiDirectories(GetSwiDirectories(installDescription).Where(iswiDirectory => string.Equals("delete", iswiDirectory.Operation, StringComparison.OrdinalIgnoreCase)), swiTargetDir);

            // Windows ACLs only: under Mono GetAccessControl throws PlatformNotSupportedException.
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                TricLogger.Info("SwiInstallationManager.InstallSwiData", "Setting folder permission to {0}", swiTargetDir);

                var newFolderInfo = new System.IO.DirectoryInfo(swiTargetDir);
                var newFolderSecurity = newFolderInfo.GetAccessControl();

                AclUtils.CanonicalizeDacl(newFolderSecurity);

                // ResetAccessRule drops any existing rules for Everyone (the world SID) and leaves
                // one allow rule for read and execute, which subfolders and files inherit.
                newFolderSecurity.ResetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                                                                           FileSystemRights.ReadAndExecute,
                                                                           InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                                           PropagationFlags.None,
                                                                           AccessControlType.Allow));

                // Nothing is written to the folder's security until this call.
                newFolderInfo.SetAccessControl(newFolderSecurity);
            }

            // Recorded whether or not a version is present, so EquivalentIstapVersion can be set
            // even when the registry is not updated.
            istapVersionFromDescriptionFile = installDescription.VersionInfo?.Description;

            // The registry queue is updated only for a non-empty Version and a target path
            // containing 'data_swi' (case-sensitive): a target ending in 'data_swi_ux' qualifies,
            // while one ending in 'swi' does not.
            if (installDescription?.VersionInfo?.Version?.Length > 0 && (swiTargetDir.Contains("data_swi") || swiTargetDir.Contains("data_swi_ux")))
            {
                var swiVersion = installDescription.VersionInfo.Version;
                istaRegistry.SetSWIVersionQueue(swiVersion);
                // The value of SWIDataVersionQueue is logged here. The way method 'GetSWIVersionQueue()' works the updated version is logged here
                TricLogger.Info("SwiInstallationManager.InstallSwiData", "Updated value of SWIDataVersionQueue {0}", istaRegistry.GetSWIVersionQueue());
            }
            else
            {
                TricLogger.Info("SwiInstallationManager.InstallSwiData", "installDescription.VersionInfo.Version was not set");
            }

            TricLogger.Info("SwiInstallationManager.InstallSwiData", "successfully finished.");
        }
        /// <summary>
        /// Makes each listed directory under the target, including any missing parents; directories
        /// that already exist are left as they are. A Target that resolves outside the target
        /// directory throws before anything further is created.
        /// </summary>
        private static void CreateSwiDirectories(IEnumerable<ISwiDirectory> directoryToCreate, string swiTargetDir)
        {
            TricLogger.Info("SwiInstallationManager.CreateSwiDirectories", "No. of directories to create: {0}.", directoryToCreate.Count());

            foreach (ISwiDirectory swiDirectory in directoryToCreate)
            {
                var directoryPath = CombineWithinDirectory(swiTargetDir, swiDirectory.Target);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
            }
        }

        /// <summary>
        /// Removes each listed directory with all of its contents; directories that don't exist are
        /// skipped.
        /// </summary>
        private static void DeleteSwiDirectories(IEnumerable<ISwiDirectory> directoriesToDelete, string swiTargetDir)
        {
            TricLogger.Info("SwiInstallationManager.DeleteSwiDirectories", "No. of directories to delete: {0}.", directoriesToDelete.Count());

            foreach (ISwiDirectory swiDirectory in directoriesToDelete)
            {
                var directoryPath = CombineWithinDirectory(swiTargetDir, swiDirectory.Target);

                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
            }
        }

        /// <summary>
        /// Joins relativePath to baseDir and throws InvalidOperationException if the fully resolved
        /// result is neither baseDir itself nor below it. Example: base 'swi' with '..\other\a.bin'
        /// resolves outside and throws, while 'sub\a.bin' passes. A rooted relativePath replaces
        /// the base in Path.Combine and is checked the same way. The returned path is the plain
        /// combination, not the resolved one.
        /// </summary>
        private static string CombineWithinDirectory(string baseDir, string relativePath)
        {
            string combinedPath = Path.Combine(baseDir, relativePath);
            // Trailing separators are trimmed from both sides so that 'swi\' and 'swi' compare
            // equal; an empty base is treated as the current directory.
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullCombined = Path.GetFullPath(string.IsNullOrEmpty(combinedPath) ? "." : combinedPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The separator appended to the base stops a sibling such as 'swi2' from passing as
            // inside 'swi'. The comparison ignores case.
            if (!string.Equals(fullCombined, fullBase, StringComparison.OrdinalIgnoreCase) &&
                !fullCombined.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Path '{0}' is outside of directory '{1}'.", relativePath, baseDir));
            }

            return combinedPath;
        }

        private static string GetInstallationDescriptionFile(string sourceDir)
        {
            return Directory.GetFiles(sourceDir, "*.xml").FirstOrDefault();
        }

        /// <summary>
        /// Looks for the xdelta executable in a 'Swi' folder beside this assembly, choosing the
        /// 64-bit or 32-bit build by the operating system, and throws FileNotFoundException if it
        /// is absent.
        /// </summary>
        private static string GetPathToXDelta()
        {
            var thisAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var pathToXDelta = thisAssemblyPath == null ? null : Path.Combine(thisAssemblyPath, "Swi", Environment.Is64BitOperatingSystem ? "xdelta3-3.0.8.x86-64.exe" : "xdelta3-3.0.8.x86-32.exe");

            if (string.IsNullOrEmpty(pathToXDelta) || !File.Exists(pathToXDelta))
            {
                throw new FileNotFoundException("Path to XDelta tool could not be found!", pathToXDelta);
            }

            return pathToXDelta;
        }

        private static IEnumerable<ISwiDirectory> GetSwiDirectories(ISwiInstallDescription installDescription)
        {
            // The first package named 'pdx-bundle' (case ignored) supplies all directory
            // operations, and other packages are not used. Without such a package the install
            // stops with an InvalidOperationException.
            ISwiPackage packagePdxBundle = installDescription.PackagesInfo.Packages.FirstOrDefault(iswiPackage => string.Equals("pdx-bundle", iswiPackage.Name, StringComparison.OrdinalIgnoreCase));

            if (packagePdxBundle == null)
            {
                TricLogger.Error("SwiInstallationManager.GetSwiDirectories", "Package with name 'pdx-bundle' could not be found!");
                throw new InvalidOperationException();
            }

            return packagePdxBundle.Directories;
        }

        private static IEnumerable<ISwiFile> GetSwiFiles(ISwiInstallDescription installDescription)
        {
            // Uses the same package lookup as GetSwiDirectories, but returns the file entries of
            // 'pdx-bundle'.
            ISwiPackage packagePdxBundle = installDescription.PackagesInfo.Packages.FirstOrDefault(iswiPackage => string.Equals("pdx-bundle", iswiPackage.Name, StringComparison.OrdinalIgnoreCase));

            if (packagePdxBundle == null)
            {
                TricLogger.Error("SwiInstallationManager.GetSwiDirectories", "Package with name 'pdx-bundle' could not be found!");
                throw new InvalidOperationException();
            }

            return packagePdxBundle.Files;
        }

        /// <summary>
        /// Builds a multi-line log block that starts with a line break, so it begins on its own
        /// line; a missing VersionInfo is logged as '-'.
        /// </summary>
        private static string GetSwiVersionInfo(ISwiVersionInfo versionInfo)
        {
            if (versionInfo == null)
            {
                return "-";
            }

            var stringBuilder = new StringBuilder();

            stringBuilder.AppendLine();
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Version: {0}\n", versionInfo.Version);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Type: {0}\n", versionInfo.Type);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Mode: {0}\n", versionInfo.Mode);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "ISTASystem: {0}\n", versionInfo.IstaSystem);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "ISTARelease: {0}\n", versionInfo.IstaRelease);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "InitialVersion: {0}\n", versionInfo.InitialVersion);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "ProductionState: {0}\n", versionInfo.ProductionState);
            stringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Description: {0}\n", versionInfo.Description);

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reports done entries over all entries: 3 of 12 gives 0.25. It is only called right after
        /// an entry is added to filesDone, so the total is never empty. Entries whose Operation is
        /// not copy, delta or delete count in the total but are never added, so in that case the
        /// value stays below 1.
        /// </summary>
        private static void NotifyListenerIfSet(IProgressListener listener,
                                                IEnumerable<ISwiFile> totalFiles,
                                                ICollection<ISwiFile> filesDone)
        {
            if (listener != null)
            {
                listener.NotifyAboutProgressChanged((double)filesDone.Count / totalFiles.Count());
            }
        }

        /// <summary>
        /// Places every 'copy' entry at its target, by copying or, when useFileMove is set, by
        /// moving, and checks each result's MD5; the first mismatch throws FileIntegrityException
        /// and stops the run.
        /// </summary>
        private static void PerformSwiCopy(IEnumerable<ISwiFile> swiFiles,
                                           string swiSourceDir,
                                           string swiTargetDir,
                                           bool useFileMove,
                                           Md5Checker md5Checker,
                                           IProgressListener listener,
                                           ICollection<ISwiFile> filesDone)
        {
            // Declared outside the try so that the DirectoryNotFoundException handler can name the
            // pair being processed.
            string sourceFilePath = string.Empty;
            string targetFilePath = string.Empty;
            try
            {
                IEnumerable<ISwiFile> swiFilesCopy = swiFiles.Where(iswiFile => string.Equals("copy", iswiFile.Operation, StringComparison.OrdinalIgnoreCase));

                TricLogger.Info("SwiInstallationManager.PerformSwiCopy", "No. of 'copy'-operations: {0}.", swiFilesCopy.Count());

                // Counts every Source used by more than one entry of any operation; these counts
                // decide below when a moved source may finally be consumed.
                IDictionary<string, int> sourceOccurencesWithCount = swiFiles
                                                                     .GroupBy(swiFile => swiFile.Source)
                                                                     .Where(igrouping => igrouping.Count() > 1)
                                                                     .ToDictionary(igrouping => igrouping.Key, igrouping => igrouping.Count());

                if (sourceOccurencesWithCount.Any())
                {
                    TricLogger.Debug("SwiInstallationManager.PerformSwiCopy",
                                     "Following files (Attribute 'Source') occur more than once:\n{0}",
                                     string.Join("\n", sourceOccurencesWithCount.Select(item => string.Format(CultureInfo.InvariantCulture, "'{0}' ({1})", item.Key, item.Value))));
                }

                foreach (ISwiFile swiFileCopy in swiFilesCopy)
                {
                    sourceFilePath = CombineWithinDirectory(swiSourceDir, swiFileCopy.Source);
                    targetFilePath = CombineWithinDirectory(swiTargetDir, swiFileCopy.Target);

                    //If the same source file is used multiple times, it will be kept for other entries
                    //Just for memory reasons in last iteration file will be moved
                    bool moveFile = useFileMove;
                    // A shared source is copied while its count is above 1 and moved only on its
                    // last use. Example: a source listed by three copy entries starts with count
                    // 3; the first two copies lower it to 2 and then 1, and the third entry moves
                    // the file.
                    if (moveFile && sourceOccurencesWithCount.ContainsKey(swiFileCopy.Source) && sourceOccurencesWithCount[swiFileCopy.Source] > 1)
                    {
                        sourceOccurencesWithCount[swiFileCopy.Source]--;
                        moveFile = false;
                    }

                    if (moveFile)
                    {
                        // File.Move won't overwrite an existing file, so an old target is removed
                        // first.
                        if (File.Exists(targetFilePath))
                        {
                            File.Delete(targetFilePath);
                        }

                        File.Move(sourceFilePath, targetFilePath); // Just to avoid additional harddisk usage during intermediate installation - file is deleted afterwards
                    }
                    else
                    {
                        // Overwrites any existing target.
                        File.Copy(sourceFilePath, targetFilePath, true);
                    }

                    if (!md5Checker.IsMd5Fine(targetFilePath, swiFileCopy.Checksum))
                    {
                        throw new FileIntegrityException(targetFilePath);
                    }

                    filesDone.Add(swiFileCopy);
                    NotifyListenerIfSet(listener, swiFiles, filesDone);
                }
            }
            catch (FileNotFoundException ex)
            {
                // Rethrown with a fixed message but with the original file name; the original
                // exception is not attached.
                throw new FileNotFoundException("File not found!", ex.FileName);
            }
            catch (DirectoryNotFoundException ex)
            {
                // Wraps the original exception with both paths of the failing entry, for example
                // when a target's directory was not created beforehand.
                throw new DirectoryNotFoundException(string.Format("Directory not found while copying {0} to {1}", sourceFilePath, targetFilePath), ex);
            }
        }

        /// <summary>
        /// Deletes the target of each 'delete' entry; a target that is already missing still counts
        /// as done.
        /// </summary>
        private static void PerformSwiDelete(IEnumerable<ISwiFile> swiFiles,
                                             string swiTargetDir,
                                             IProgressListener listener,
                                             ICollection<ISwiFile> filesDone)
        {
            IEnumerable<ISwiFile> swiFilesDelete = swiFiles.Where(iswiFile => string.Equals("delete", iswiFile.Operation, StringComparison.OrdinalIgnoreCase));

            TricLogger.Info("SwiInstallationManager.PerformSwiDelete", "No. of 'delete'-operations: {0}.", swiFilesDelete.Count());

            foreach (ISwiFile file in swiFilesDelete)
            {
                string targetFilePath = CombineWithinDirectory(swiTargetDir, file.Target);

                if (File.Exists(targetFilePath))
                {
                    File.Delete(targetFilePath);
                }

                filesDone.Add(file);
                NotifyListenerIfSet(listener, swiFiles, filesDone);
            }
        }

        /// <summary>
        /// Rebuilds each 'delta' entry's target from its previous file in the target directory and
        /// the patch in the source directory, then checks the MD5. A missing patch or previous file
        /// throws FileNotFoundException before xdelta runs.
        /// </summary>
        private static void PerformSwiDelta(IEnumerable<ISwiFile> swiFiles,
                                            string swiSourceDir,
                                            string swiTargetDir,
                                            Md5Checker md5Checker,
                                            IProgressListener listener,
                                            ICollection<ISwiFile> filesDone)
        {
            IEnumerable<ISwiFile> swiFilesDelta = swiFiles.Where(iswiFile => string.Equals("delta", iswiFile.Operation, StringComparison.OrdinalIgnoreCase));

            TricLogger.Info("SwiInstallationManager.PerformSwiDelta", "No. of 'delta'-operations: {0}.", swiFilesDelta.Count(), swiSourceDir, swiTargetDir);

            // Resolved before the loop, so a missing tool aborts the run even when the description
            // lists no delta entries.
            string pathToXDelta = GetPathToXDelta();

            foreach (ISwiFile swiFileCopy in swiFilesDelta)
            {
                string sourceFilePath = CombineWithinDirectory(swiSourceDir, swiFileCopy.Source);
                string previousFilePath = CombineWithinDirectory(swiTargetDir, swiFileCopy.FilenamePrev);
                string targetFilePath = CombineWithinDirectory(swiTargetDir, swiFileCopy.Target);

                if (!File.Exists(sourceFilePath))
                {
                    throw new FileNotFoundException("Delta file not found!", sourceFilePath);
                }

                if (!File.Exists(previousFilePath))
                {
                    throw new FileNotFoundException("Previous file not found!", previousFilePath);
                }

                PerformXDelta(pathToXDelta, previousFilePath, sourceFilePath, targetFilePath);

                // This checksum check is what catches a failed patch, since PerformXDelta only
                // logs a non-zero exit code.
                if (!md5Checker.IsMd5Fine(targetFilePath, swiFileCopy.Checksum))
                {
                    throw new FileIntegrityException(targetFilePath);
                }

                filesDone.Add(swiFileCopy);
                NotifyListenerIfSet(listener, swiFiles, filesDone);
            }
        }

        /// <summary>
        /// Runs xdelta3 in decode mode (-d), with previousFile as the source (-s) and deltaFile as
        /// the patch, forcing overwrite (-f) of targetFile. It waits for the process to exit,
        /// without a timeout. A non-zero exit code is logged with the tool's error output but not
        /// thrown, and exceptions from starting the process are logged and rethrown with their
        /// stack intact.
        /// </summary>
        private static void PerformXDelta(string pathToXDeltaExe,
                                          string previousFile,
                                          string deltaFile,
                                          string targetFile)
        {
            try
            {
                // No window is shown, and only standard error is redirected, for the error log
                // below. Each path is quoted so that a path with spaces stays one argument.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = pathToXDeltaExe,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardInput = false,
                    RedirectStandardOutput = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Arguments = string.Format(CultureInfo.InvariantCulture, "-f -d -s \"{0}\" \"{1}\" \"{2}\"", previousFile, deltaFile, targetFile)
                });

                process.WaitForExit();

                if (process.ExitCode != 0)
                {
                    string errorOutput;
                    using (StreamReader reader = process.StandardError)
                    {
                        errorOutput = reader.ReadToEnd();
                    }

                    TricLogger.Error("SwiInstallationManager.PerformXDelta", "xdelta exited with code {0}! Description: {1}", process.ExitCode, errorOutput);
                }
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("SwiInstallationManager.PerformXDelta", exception);
                throw;
            }
        }

        #endregion Methods
    }
}

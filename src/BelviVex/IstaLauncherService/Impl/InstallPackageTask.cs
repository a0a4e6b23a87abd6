/*
 * Installs one downloaded package in the way its type requires. DoTaskAction either runs a signed
 * MSI or MSP through MsiInstallation, moves an extracted ISTA folder into the install location,
 * installs SWI data under PSdZ, runs a delta database update, or hands off to the inline helper.
 * MSI progress and action text, and progress from the helpers that receive this object as their
 * listener, go to the callback tagged with the task id. A missing source raises
 * MissingPackageException, and an unsigned MSI, a failed move or a bad exit code raises
 * InstallationException. IsRebootRequired and EquivalentIstapVersion are only filled in once
 * DoTaskAction has returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils;
using IXVIVAN.BelviVex.IstaLauncherService.Impl.Msi;
using IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Signature;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    /// <summary>
    /// Implements IProgressListener so that the delta and SWI managers, which receive this
    /// instance, can report progress through the same callback and task id.
    /// </summary>
    sealed internal class InstallPackageTask: IProgressListener
    {
        /// <summary>
        /// Windows Installer exit code meaning success with a reboot required; DoMsiInstallation
        /// treats it as success and sets IsRebootRequired instead of throwing.
        /// </summary>
        private const uint ReturnCodeSuccessRebootRequired = 3010u;

        /// <summary>
        /// Only read for System packages, where it adds LAUNCHER_FOUND=true to the MSI arguments.
        /// </summary>
        private readonly bool repairMode;
        /// <summary>
        /// Root of the extracted package folders; joined with Package.PackageName to find the
        /// sources for data and SWI installs.
        /// </summary>
        private readonly string istaPackagePath;
        private readonly string installLocation;
        /// <summary>
        /// Folder holding the MSI or MSP file named by Package.FileName; also passed to the inline
        /// helper.
        /// </summary>
        private readonly string downloadLocation;
        private readonly IIstaLauncherServiceCallback callback;
        private readonly Guid taskId;
        /// <summary>
        /// When false, Perform receives a null log path instead of the fixed log file path.
        /// </summary>
        private readonly bool isInstallationLogRequired;
        private readonly FileAccessChecker fileAccessChecker;
        private readonly System.Threading.CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// Package and TaskId are taken from serviceTask here, so serviceTask must not be null.
        /// </summary>
        internal InstallPackageTask( IIstaLauncherServiceTask serviceTask, string downloadLocation, string istaPackagePath,
                                     string installLocation, bool repairMode, bool isInstallationLogRequired, FileAccessChecker fileAccessChecker, IIstaLauncherServiceCallback callback,
                                     System.Threading.CancellationTokenSource cancellationTokenSource )
        {
            this.downloadLocation = downloadLocation;
            this.istaPackagePath = istaPackagePath;
            this.installLocation = installLocation;
            this.Package = serviceTask.Package;
            this.taskId = serviceTask.TaskId;
            this.repairMode = repairMode;
            this.isInstallationLogRequired = isInstallationLogRequired;
            this.callback = callback;
            this.fileAccessChecker = fileAccessChecker;
            this.cancellationTokenSource = cancellationTokenSource;
        }

        public IIstaPackage Package { get; private set; }
        /// <summary>
        /// Forwards progress from the helpers to the callback under this task's id.
        /// </summary>
        public void NotifyAboutProgressChanged(double progress)
        {
            callback.OnProgressChanged(taskId, progress);
        }

        /// <summary>
        /// Picks the install strategy from Package.Type.Value; an unknown type is only logged and
        /// the method returns normally, leaving both result properties unset.
        /// </summary>
        internal void DoTaskAction()
        {
            switch (Package.Type.Value)
            {
                case PackageTypeBase.IcomFirmware:
                case PackageTypeBase.IcomFirmwareNext:
                    // REBOOT=ReallySuppress stops the installer from rebooting by itself; a needed
                    // reboot is reported back through exit code 3010 instead.
                    string[] arguments = { "REBOOT=ReallySuppress", "MSIRMSHUTDOWN=2" };
                    DoMsiInstallation("C:\\icom_install.log", arguments);
                    break;
                case PackageTypeBase.DiagnoseData:
                    DoDiagnoseDataInstallation();
                    break;
                case PackageTypeBase.DiagnoseDataDelta:
                case PackageTypeBase.DiagnoseLocalizedDataDelta:
                    DoDiagnoseDataDeltaUpdate(Package);
                    break;
                case PackageTypeBase.DiagnoseLocalizedData:
                    DoLanguageDataInstallation();
                    break;
                case PackageTypeBase.SwiData:
                case PackageTypeBase.SwiDataDelta:
                    // Plain and delta SWI packages go to the same PSdZ\data_swi target folder.
                    DoSwiDataInstallation("data_swi");
                    break;
                case PackageTypeBase.SwiDataMR:
                    DoSwiDataInstallation("data_swi_ux");
                    break;
                case PackageTypeBase.LogisticBase:
                    DoSwiDataInstallation("data");
                    break;
                case PackageTypeBase.SystemTs:
                    string[] systemTsArguments = { "REBOOT=ReallySuppress", "MSIRMSHUTDOWN=2" };
                    DoMsiInstallation("C:\\ista_teleservice_install.log", systemTsArguments);
                    break;
                case PackageTypeBase.SystemPatch:
                    // A system patch is always installed as an MSP with LAUNCHER_FOUND=true,
                    // whereas a full System package gets that flag only in repair mode.
                    IList<string> systemPatchArguments = new List<string> { "CALLER=ISTALAUNCHER", "REBOOT=ReallySuppress",
                                                      "MSIRMSHUTDOWN=2", "LAUNCHER_FOUND=true" };
                    DoMsiInstallation("C:\\ista_install.log", systemPatchArguments, isMsp: true);
                    break;
                case PackageTypeBase.System:
                    IList<string> systemArguments = new List<string> { "CALLER=ISTALAUNCHER", "REBOOT=ReallySuppress",
                                                      "MSIRMSHUTDOWN=2" };
                    if (repairMode)
                    {
                        systemArguments.Add("LAUNCHER_FOUND=true");
                    }

                    DoMsiInstallation("C:\\ista_install.log", systemArguments);
                    break;
                case PackageTypeBase.InlinePackage:
                    // The inline helper gets no listener, so this path sends no progress to the
                    // callback from here.
                    new InlineInstallationTaskHelper(Package, downloadLocation, installLocation).DoInlinePackageInstallation();
                    break;
                default:
                    TricLogger.Warning(nameof(InstallPackageTask) + ".DoTaskAction",
                                       "Unknown Package type {0} found for this package {1}", this.Package.Type.Value, this.Package.FileName);
                    break;
            }
        }

        private void DoDiagnoseDataDeltaUpdate(IIstaPackage package)
        {
            // A new Database instance is created for each delta update, and this task is passed as
            // the progress listener.
            new DeltaDbUpdateManager(this.istaPackagePath, this.installLocation, package, this, new Database())
                .DoDiagnoseDataDeltaUpdate();
        }

        private void DoDiagnoseDataInstallation()
        {
            // Expected layout is <istaPackagePath>\<PackageName>\ISTA; its contents are merged
            // into installLocation itself, not into a subfolder.
            string dataFolderPath = Path.Combine(this.istaPackagePath, Package.PackageName, "ISTA");
            if (!Directory.Exists(dataFolderPath))
                throw new MissingPackageException(Package);

            string destFolderPath = installLocation;
            TricLogger.Info(nameof(InstallPackageTask) + ".DoDiagnoseDataInstallation", "Moving ISTA data from '{0}' to '{1}'",
                            dataFolderPath, destFolderPath);

            // A false result only comes from a missing source folder; IO errors raised while
            // moving propagate as they are.
            if (!MoveFilesIntoInstallationFolder(dataFolderPath, destFolderPath))
            {
                throw new InstallationException(Package);
            }
        }

        /// <summary>
        /// Runs the installer from downloadLocation and turns its exit code into success, a reboot
        /// flag or an InstallationException.
        /// </summary>
        private void DoMsiInstallation(string msiLogPath, IEnumerable<string> msiArgs = null, bool isMsp = false)
        {
            string msaPackage = Path.Combine(downloadLocation, Package.FileName);
            if (!File.Exists(msaPackage))
                throw new MissingPackageException(Package);

            var packageSignatureManager = new PackageSignatureManager();
            // The signature is checked before the access check and before anything is executed, so
            // an unsigned file is never run.
            bool isSigned = packageSignatureManager.CheckMsiSignature(msaPackage);
            if (!isSigned)
            {
                TricLogger.Error(nameof(InstallPackageTask) + ".DoMsiInstallation()",
                                  "This Package {0} is not signed", Package.FileName);
                throw new InstallationException(Package, "The package is not signed.");
            }

            // Asks the fileAccessChecker whether the package can be opened read/write with no
            // sharing, passing the cancellation source along.
            CheckFileAccess(msaPackage);
            TricLogger.Info(nameof(InstallPackageTask) + ".DoMsiInstallation", "Call '{0}' ...", msaPackage);

            var msiInstallation = new MsiInstallation();
            try
            {
                // Handlers are attached before Perform and detached in finally, so they come off
                // even when Perform or the exit-code check throws.
                msiInstallation.ActionTextChanged += MsiInstallationOnActionTextChanged;
                msiInstallation.ProgressChanged += MsiInstallationOnProgressChanged;
                // Arguments are joined by spaces, e.g. the System list gives "CALLER=ISTALAUNCHER
                // REBOOT=ReallySuppress MSIRMSHUTDOWN=2".
                string newArgChain = msiArgs == null ? string.Empty : string.Join(" ", msiArgs);
                var result = msiInstallation.Perform(msaPackage, isInstallationLogRequired ? msiLogPath : null, newArgChain, isMsp);
                uint exitCode = result.Item1;
                string resultMsg = result.Item2;
                // Exit code 0 passes silently; 3010 sets the reboot flag; any other value throws
                // with the installer's message.
                if (exitCode != 0)
                {
                    TricLogger.Info(nameof(InstallPackageTask) + ".DoMsiInstallation", "Exit-Code of MSI-Installer was {0}", exitCode);
                    if (exitCode != ReturnCodeSuccessRebootRequired)
                    {
                        TricLogger.Error(nameof(InstallPackageTask) + ".DoMsiInstallation",
                                         "Errors occured while installing the package '{0}' (ExitCode: {1} - ErrorMessage: {2}).",
                                         Package.FileName, exitCode, resultMsg);
                        throw new InstallationException(Package, resultMsg);
                    }
                    else
                    {
                        TricLogger.Info(nameof(InstallPackageTask) + ".DoMsiInstallation", "Reboot of Windows is necessary.");
                        IsRebootRequired = true;
                    }
                }
            }
            finally
            {
                msiInstallation.ActionTextChanged -= MsiInstallationOnActionTextChanged;
                msiInstallation.ProgressChanged -= MsiInstallationOnProgressChanged;
            }
        }

        private void MsiInstallationOnProgressChanged(object sender, MsiProgressEventArgs e)
        {
            this.callback.OnProgressChanged(taskId, e.Progress);
        }

        private void MsiInstallationOnActionTextChanged(object sender, MsiActionTextEventArgs e)
        {
            this.callback.OnMessageChanged(taskId, e.ActionText);
        }

        /// <summary>
        /// Set only by DoMsiInstallation on exit code 3010 and never reset afterwards.
        /// </summary>
        public bool IsRebootRequired { get; private set; }

        /// <summary>
        /// Set only by the SWI path, from the manager's value read before it is disposed.
        /// </summary>
        public string EquivalentIstapVersion { get; private set; }

        /// <summary>
        /// Uses the same &lt;package&gt;\ISTA source layout and merge into installLocation as the
        /// diagnose data install.
        /// </summary>
        private void DoLanguageDataInstallation()
        {
            string soruceFolderPath = Path.Combine(this.istaPackagePath, Package.PackageName, "ISTA");
            if (!Directory.Exists(soruceFolderPath))
                throw new MissingPackageException(Package);

            string destFolderPath = installLocation;
            TricLogger.Info(nameof(InstallPackageTask) + ".DoLanguageDataInstallation",
                            "Moving ISTA data from '{0}' to '{1}'", soruceFolderPath, destFolderPath);

            if (!MoveFilesIntoInstallationFolder(soruceFolderPath, destFolderPath))
            {
                throw new InstallationException(Package);
            }
        }

        private void DoSwiDataInstallation(string swiDataTargetPath)
        {
            // SWI sources are the package folder itself with no ISTA subfolder; a SwiDataMR
            // package goes to e.g. <installLocation>\PSdZ\data_swi_ux.
            string sourceFolderPath = Path.Combine(this.istaPackagePath, Package.PackageName);
            if (!Directory.Exists(sourceFolderPath))
                throw new MissingPackageException(Package);

            string destFolderPath = Path.Combine(installLocation, "PSdZ", swiDataTargetPath);

            using (var swiInstallationManager = new SwiInstallationManager())
            {
                swiInstallationManager.InstallSwiData(sourceFolderPath, destFolderPath, this, true);
                // Read inside the using block, while the manager has not yet been disposed.
                EquivalentIstapVersion = swiInstallationManager.EquivalentIstapVersion;
            }
        }

        /// <summary>
        /// Shared by the MSI path and the per-file moves, so each file is checked with the same
        /// ReadWrite and FileShare.None request.
        /// </summary>
        private void CheckFileAccess(string filePath)
        {
            FileInfo logfileInfo = new FileInfo(filePath);
            fileAccessChecker.CheckFileAccess(logfileInfo, FileAccess.ReadWrite, FileShare.None, cancellationTokenSource);
        }

        /// <summary>
        /// Recursively merges sourceFolderPath into destFolderPath by moving files; source
        /// directories stay in place, left without their files.
        /// </summary>
        private bool MoveFilesIntoInstallationFolder(string sourceFolderPath, string destFolderPath)
        {
            TricLogger.Info(nameof(InstallPackageTask) + ".MoveFilesIntoInstallationFolder", "Move all files from '{0}' to '{1}'.", sourceFolderPath, destFolderPath);
            bool ret = true;

            var sourceDir = new DirectoryInfo(sourceFolderPath);
            if (!sourceDir.Exists)
            {
                TricLogger.Warning(nameof(InstallPackageTask) + ".MoveFilesIntoInstallationFolder", "Source folder '{0}' does not exist.", sourceFolderPath);
                return false;
            }

            var destDir = new DirectoryInfo(destFolderPath);
            if (!destDir.Exists)
            {
                // Creates the destination, including missing parents, so a fresh install location
                // needs no setup beforehand.
                Directory.CreateDirectory(destDir.FullName);
            }

            foreach (var file in sourceDir.GetFiles())
            {
                string destFileName = Path.Combine(destDir.FullName, file.Name);
                // An existing target file is deleted first because File.Move throws if the
                // destination already exists.
                if (File.Exists(destFileName))
                    File.Delete(destFileName);
                // The source file is checked before it is moved, so a file that cannot be opened
                // exclusively is found before it is touched.
                CheckFileAccess(file.FullName);
                File.Move(file.FullName, destFileName);
                TricLogger.Info(nameof(InstallPackageTask) + ".MoveFilesIntoInstallationFolder", "Moved: File '{0}' to '{1}'.", file.FullName, destFileName);
            }

            // Each subdirectory is merged into the matching destination subdirectory, and ret
            // becomes the result of the most recent recursive call.
            foreach (var childDir in sourceDir.GetDirectories())
                ret = MoveFilesIntoInstallationFolder(Path.Combine(sourceDir.FullName, childDir.Name), Path.Combine(destDir.FullName, childDir.Name));

            return ret;
        }
    }
}

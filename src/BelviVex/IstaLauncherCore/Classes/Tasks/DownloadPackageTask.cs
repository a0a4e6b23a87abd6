/*
 * Copies one package file from the shared storage path into the local download location and
 * verifies it, or, for inline packages, writes their embedded data into that location instead.
 * Source and destination are fixed in the constructor. DoTaskAction picks the inline or the file
 * route and hands this task to the manager as its progress listener.
 */
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    internal sealed class DownloadPackageTask : IstaInstallationTask, IProgressListener
    {
        private readonly string destinationFile;
        private readonly string sourceFile;
        private readonly string baseDestinationFolder;

        internal DownloadPackageTask(IIstaPackage package, IIstaInstallationsRequirements installReq,
            CancellationTokenSource cancellationTokenSource)
            : base(InstallationTaskAction.Downloading, package, installReq, cancellationTokenSource)
        {
            this.baseDestinationFolder = installReq.GetDownloadLocation();
            // Inline packages have no file to copy, so sourceFile and destinationFile stay null
            // and are used only on the non-inline route.
            if (package.Type.Value != PackageTypeBase.InlinePackage)
            {
                this.sourceFile = Path.Combine(
                installReq.OnlineUpdateService.GetMeltaNexSharedStoragePath(),
                package.FileName);
                this.destinationFile = Path.Combine(this.baseDestinationFolder, package.FileName);
            }
        }

        public void NotifyAboutProgressChanged(double progress)
        {
            // A cancel request becomes an OperationCanceledException at the next progress report,
            // which stops the work in the middle of the transfer.
            this.CancellationTokenSource.Token.ThrowIfCancellationRequested();
            this.Progress = progress;
        }

        protected override void DoTaskAction()
        {
            if (this.Package.Type.Value == PackageTypeBase.InlinePackage)
            {
                InlinePackageDataManager inlinePackageDataManager = new InlinePackageDataManager(this.baseDestinationFolder);
                inlinePackageDataManager.WriteDataToFile(this.Package, this);
                return;
            }

            TricLogger.Info("DownloadPackageTask.DoTaskAction", "Start downloading file from '{0}' to '{1}' ...",
                this.sourceFile, this.destinationFile);
            // Fails early with an IOException if the shared source file cannot be opened for
            // reading.
            this.CheckFileAccess(this.sourceFile, FileAccess.Read, FileShare.Read);
            PackageDownloadManager packageDownloadManager = new PackageDownloadManager(this.sourceFile, this.destinationFile);
            packageDownloadManager.StartDownload(this.Package, this, 3);

            // check integrity
            if (this.Package.Type.Value != PackageTypeBase.SwiData
                && this.Package.Type.Value != PackageTypeBase.SwiDataDelta
                && !packageDownloadManager.CheckPackageFileOrReDownload(this.Package, this, 2))
            {
                // SwiData and SwiDataDelta files skip the check; for any other type, a false
                // result from the check-or-re-download step ends the task with this exception.
                throw new FileIntegrityException(this.destinationFile);
            }
        }
    }
}

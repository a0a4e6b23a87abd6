/*
 * Unpacks a downloaded SystemTs zip package into a folder named after the package inside the
 * download location, then checks that the expected installer came out of it. DoTaskAction first
 * verifies read access to the archive. It extracts only SystemTs packages whose file name ends in
 * .zip, and any other package passes with no change. Progress advances one step per finished
 * archive entry.
 */
using System;
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    internal sealed class ExtractExePackageTask : IstaInstallationTask, IProgressListener
    {
        private readonly string destinationFolder;
        private readonly string sourceFile;
        private readonly string baseDestinationFolder;

        internal ExtractExePackageTask(IIstaPackage package, IIstaInstallationsRequirements installReq,
            CancellationTokenSource cancellationTokenSource)
            : base(IstaLauncher.Contract.InstallationTaskAction.Extracting, package, installReq, cancellationTokenSource)
        {
            this.baseDestinationFolder = installReq.GetDownloadLocation();
            if (package.Type.Value != PackageTypeBase.InlinePackage)
            {
                // Both the archive and its target folder sit in the download location; inline
                // packages leave them null.
                this.sourceFile = Path.Combine(installReq.GetDownloadLocation(), package.FileName);
                this.destinationFolder = Path.Combine(this.baseDestinationFolder, package.PackageName);
            }
        }

        public void NotifyAboutProgressChanged(double progress)
        {
            this.CancellationTokenSource.Token.ThrowIfCancellationRequested();
            this.Progress = progress;
        }

        protected override void DoTaskAction()
        {
            TricLogger.Info("DownloadPackageTask.DoTaskAction", "Start extract Exe file from '{0}' to '{1}' ...",
                this.sourceFile, this.destinationFolder);
            this.CheckFileAccess(this.sourceFile, FileAccess.Read, FileShare.Read);
            if (this.Package.Type.Value == PackageTypeBase.SystemTs
                && this.Package.FileName.EndsWith(".zip"))
            {
                this.DoExtractExe();
            }
        }

        private void DoExtractExe()
        {
            string extractionDir = Path.Combine(this.InstallReq.GetDownloadLocation(), this.Package.PackageName);
            // An earlier extraction is removed first so stale files from an old run do not stay
            // next to the new ones.
            if (Directory.Exists(extractionDir))
            {
                Directory.Delete(extractionDir, true);
            }

            TricLogger.Info(nameof(this.DoExtractExe), "Extract " + this.destinationFolder + " to " + extractionDir);

            // calculate progress
            double totalEntries;
            using (var zipFile = new ZipFile(this.sourceFile))
            {
                totalEntries = zipFile.Count;
            }

            // An empty archive is only logged, and progress stays at 0 until the base class sets
            // it to 1 on completion.
            if (totalEntries == 0)
            {
                TricLogger.Error(nameof(this.DoExtractExe), "The " + this.sourceFile + " is empty!");
                return;
            }

            // Each entry is worth an equal share, for example 4 entries give 0.25 each.
            double progressSteps = 1.0 / totalEntries;
            this.Progress = 0;

            // extract exe
            var events = new FastZipEvents();
            events.Progress = (sender, e) =>
            {
                // Only reports of a fully processed entry, at exactly 100 percent, add a step, so
                // intermediate reports at the one-second interval do not move the progress.
                if (Math.Abs(e.PercentComplete - 100) == 0)
                {
                    this.Progress += progressSteps;
                }
            };
            events.ProgressInterval = TimeSpan.FromSeconds(1);
            events.ProcessFile = (sender, e) => { };
            FastZip fastZip = new FastZip(events);
            fastZip.ExtractZip(this.sourceFile, extractionDir, null);

            // check integrity
            var msiExe = Path.Combine(extractionDir, Path.GetFileNameWithoutExtension(this.Package.FileName) + ".msi");
            // A missing installer, such as Pkg.msi expected from Pkg.zip, is only logged, and the
            // task still ends without error.
            if (!File.Exists(msiExe))
            {
                TricLogger.Error(nameof(this.DoExtractExe), "The ISTA TS file " + msiExe + " does not exists");
            }
        }
    }
}

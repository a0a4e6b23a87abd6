/*
 * Runs the setup program in uninstall mode for one package when shared storage is reachable, and
 * then ends the whole process.
 */
using System;
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    class UninstallTask : IstaInstallationTask
    {
        private readonly IIstaPackage package;

        public UninstallTask(InstallationTaskAction action, IIstaPackage package,
            IIstaInstallationsRequirements installReq)
            : base(action, package, installReq, new CancellationTokenSource())
        {
            this.package = package;
        }

        protected override void DoTaskAction()
        {
            TricLogger.Info("IstaInstallationService.UninstallIsta()", "called. ");
            try
            {
                InstallReq.CheckSharedStorageAccess(true);
                if (InstallReq.OnlineUpdateService.IsSharedStorageAvailable())
                {
                    string downloadLocation = this.InstallReq.GetDownloadLocation();
                    // A SystemTs zip is uninstalled through the installer extracted from it, for
                    // example Pkg.zip gives Pkg.msi inside the package's folder under the package
                    // path; any other package uses its downloaded file in the download location.
                    string path = package.Type.Value == PackageTypeBase.SystemTs
                        && package.FileName.EndsWith(".zip")
                        ? Path.Combine(InstallReq.GetIstaPackagePath(), package.PackageName, Path.GetFileNameWithoutExtension(package.FileName) + ".msi")
                        : Path.Combine(downloadLocation, package.FileName);
                    TricLogger.Info(nameof(this.DoTaskAction), "Try to uninstall " + path);
                    InstallReq.OnlineUpdateService.ExecuteIapSetup(new[] { new Uri(path) }, "uninstall", true);
                    // The process exits right after the setup call, so the task never reaches Done
                    // in this process and nothing after this line runs.
                    Environment.Exit(-1);
                }
                else
                {
                    // Without shared storage nothing is uninstalled, and the task still completes
                    // normally.
                    TricLogger.Warning(nameof(IstaInstallationService) + "." + nameof(IstaInstallationService.UninstallIsta), "Shared storage not available");
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception);
                throw;
            }
        }
    }
}

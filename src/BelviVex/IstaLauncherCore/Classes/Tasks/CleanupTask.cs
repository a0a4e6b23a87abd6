/*
 * Removes what earlier download and extraction steps left on disk for a set of packages, and
 * reports progress per package. Inline packages lose every file named after them in the download
 * location. Other packages lose their downloaded file there and their whole directory under the
 * package path. The task gets its own token source and no single package, so no outside caller can
 * cancel it and it stands for the whole set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    internal class CleanupTask : IstaInstallationTask
    {
        private readonly IEnumerable<IIstaPackage> packages;

        public CleanupTask(
            IstaLauncher.Contract.InstallationTaskAction action,
            IEnumerable<IIstaPackage> packages,
            Interfaces.IIstaInstallationsRequirements installReq)
            : base(action, null, installReq, new CancellationTokenSource())
        {
            // The sequence is kept, not copied, and the loop enumerates it again on each Count()
            // call.
            this.packages = packages;
        }

        protected override void DoTaskAction()
        {
            TricLogger.Info("CleanupTask.DoTaskAction", "Perform cleanup...");
            string downloadLocation = this.InstallReq.GetDownloadLocation();
            string istaPackagePath = this.InstallReq.GetIstaPackagePath();
            this.Progress = 0;
            var filesCount = 0;
            var packageCount = 0;
            var progressCount = 0;
            foreach (IIstaPackage package in this.packages)
            {
                if (package.Type.Value == PackageTypeBase.InlinePackage)
                {
                    // Inline package data are written as the package name plus an extension, so
                    // every "Pkg.*" file is removed, but not "PkgData.bin" of another package.
                    foreach (string filePath in Directory.GetFiles(downloadLocation, package.PackageName + ".*"))
                    {
                        File.Delete(filePath);
                        filesCount++;
                    }
                }
                else
                {
                    string packageDownloadPath = Path.Combine(downloadLocation, package.FileName);
                    if (File.Exists(packageDownloadPath))
                    {
                        File.Delete(packageDownloadPath);
                        filesCount++;
                    }

                    string packagePath = Path.Combine(istaPackagePath, package.PackageName);
                    if (Directory.Exists(packagePath))
                    {
                        // The extracted package folder is deleted together with everything inside
                        // it.
                        Directory.Delete(packagePath, true);
                        packageCount++;
                    }
                }

                progressCount++;
                // Progress is the share of processed packages, for example 2 of 4 gives 0.5; with
                // no packages the loop is skipped and only the final value 1 is set.
                this.Progress = (double)progressCount / this.packages.Count();
            }

            TricLogger.Debug("CleanupTask.DoTaskAction", "Deleted {0} files from download location '{1}'.", filesCount, downloadLocation);
            TricLogger.Debug("CleanupTask.DoTaskAction", "Deleted {0} directories from temporary package path '{1}'.",
                packageCount, istaPackagePath);
            this.Progress = 1;


            TricLogger.Info("CleanupTask.DoTaskAction", "Cleanup finished.");
        }
    }
}

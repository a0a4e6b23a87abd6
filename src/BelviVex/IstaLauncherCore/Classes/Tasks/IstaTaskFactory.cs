/*
 * Maps an installation action to the concrete task class that performs it for one package.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    class IstaTaskFactory : IIstaTaskFactory
    {
        public IstaInstallationTask CreateTask(InstallationTaskAction taskAction,
            IIstaPackage istaPackage,
            IIstaInstallationsRequirements installReq,
            CancellationTokenSource cancellationTokenSource,
            bool repairMode)
        {
            switch (taskAction)
            {
                case InstallationTaskAction.Downloading:
                    // The created task is only queued; the caller must call Start to run it.
                    return new DownloadPackageTask(istaPackage, installReq, cancellationTokenSource);
                case InstallationTaskAction.Extracting:
                    return new ExtractExePackageTask(istaPackage, installReq, cancellationTokenSource);

                // Only Downloading and Extracting are built here; any other action, such as
                // Cleanup, raises InvalidOperationException, and repairMode does not affect the
                // choice.
                default:
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Task action '{0}' not yet supported!", taskAction));
            }
        }
    }
}

/*
 * Creates installation tasks for the launcher core.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    internal interface IIstaTaskFactory
    {
        /// <summary>
        /// Builds the task for one action on one package. It receives the shared requirements, a
        /// cancellation source that lets running work be cancelled, and a repair flag.
        /// </summary>
        IstaInstallationTask CreateTask(InstallationTaskAction taskAction, IIstaPackage istaPackage, IIstaInstallationsRequirements installReq, System.Threading.CancellationTokenSource cancellationTokenSource, bool repairMode);
    }
}

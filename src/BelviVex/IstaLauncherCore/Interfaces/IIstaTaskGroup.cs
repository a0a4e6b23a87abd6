/*
 * Summarises tasks that share one installation action, with their count.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaTaskGroup
    {
        InstallationTaskAction Action { get; }

        int TaskCount { get; }
    }
}

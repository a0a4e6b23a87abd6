using IXVIVAN.BelviVex.IstaLauncher.Contract;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    /// <summary>
    /// Receives progress from one service-side installation task. Which task's events arrive is
    /// fixed by IIstaLauncherServiceClient.SetServiceTaskListener.
    /// </summary>
    public interface IServiceTaskListener
    {
        void OnMessageChanged(string message);

        /// <summary>
        /// Progress is a double with no range fixed by this interface, so implementations should
        /// not assume a fixed scale.
        /// </summary>
        void OnProgressChanged(double progress);

        void OnStateChanged(InstallationTaskState state);
    }
}

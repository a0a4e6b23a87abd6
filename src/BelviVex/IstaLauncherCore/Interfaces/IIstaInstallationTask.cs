/*
 * Observable unit of installation work: an action applied to one package, with a progress message,
 * a numeric progress value, an indeterminate flag and a state.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaInstallationTask : INotifyPropertyChanged
    {
        InstallationTaskAction Action { get; }

        IIstaPackage Package { get; }

        string ProgressMessage { get; }

        double Progress { get; }

        bool IsIndeterminate { get; }

        InstallationTaskState State { get; }

        /// <summary>
        /// Schedules a continuation that receives a state object once the underlying task finishes.
        /// It returns the resulting Task.
        /// </summary>
        Task ContinueWith(Action<object> continuationAction);
    }

    /// <summary>
    /// Assembly-only extension that adds control of execution: starting, blocking waits, chaining
    /// with a reference to the source task, and access to the wrapped Task and any exception.
    /// </summary>
    internal interface IIstaInstallationTaskInternal : IIstaInstallationTask, INotifyPropertyChanged
    {
        Task ContinueWith(Action<System.Threading.Tasks.Task, object> action, IIstaInstallationTask sourceTask);

        void Start();

        void Wait();

        /// <summary>
        /// Holds the failure of the wrapped work, if any.
        /// </summary>
        Exception Exception { get; }

        Task Task { get; }
    }
}

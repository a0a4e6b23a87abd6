using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using System.Collections.Generic;
using System.Linq;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    /// <summary>
    /// Abstract class for an ISTA installation/update task.
    /// </summary>
    internal abstract class IstaInstallationTask : INotifyPropertyChanged, IIstaInstallationTaskInternal, IIstaInstallationTask
    {
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly Task task;

        private double progress;

        private string progressMessage;

        private InstallationTaskState state;

        #region Construction

        /// <summary>
        /// Creates a task for an ISTA installation/update.
        /// </summary>
        internal IstaInstallationTask(InstallationTaskAction action,
            IIstaPackage package,
            IIstaInstallationsRequirements installReq,
            CancellationTokenSource cancellationTokenSource)
        {
            // The task is created but not started; Start decides whether it runs. If the token is
            // already canceled when it starts, the task ends as canceled.
            this.task = new Task(this.DoTaskAction, cancellationTokenSource.Token);

            this.Action = action;
            this.Package = package;
            this.InstallReq = installReq;
            this.cancellationTokenSource = cancellationTokenSource;
            // Every task begins as Queued; only Start and FinalizeTask change State later.
            this.State = InstallationTaskState.Queued;

            this.Progress = 0;

            this.IsIndeterminate = false;
        }

        #endregion Construction

        #region Public Methods

        /// <summary>
        /// Adds a continuation task. When the underlying task is finished, the specified _continuationAction_ is queued.
        /// </summary>
        /// <param name="continuationAction">The action that gets invoked on completion.</param>
        /// <returns>The continuation task.</returns>
        public Task ContinueWith(Action<object> continuationAction)
        {
            // The continuation is queued when the task ends, whether it succeeded, failed or was
            // canceled.
            return this.task.ContinueWith(continuationAction);
        }

        public Task ContinueWith(Action<Task, object> action, IIstaInstallationTask sourceTask)
        {
            return this.task.ContinueWith(action, sourceTask);
        }

        /// <summary>
        /// Starts the underlying _task_.
        /// </summary>
        public void Start()
        {
            // A task canceled before it starts never runs its action, but still reports as
            // finished with full progress so that group progress can reach 1.
            if (this.cancellationTokenSource.IsCancellationRequested)
            {
                this.State = InstallationTaskState.Canceled;
                this.Progress = 1;
                return;
            }

            this.State = InstallationTaskState.InProgress;
            // The continuation is added before the start so that the final State and Progress are
            // always set, even if the action ends at once.
            this.task.ContinueWith(this.FinalizeTask);
            this.task.Start();
        }

        public void Wait()
        {
            // When cancellation was requested no wait takes place, so a task that is still running
            // can outlive this call.
            if (!this.cancellationTokenSource.IsCancellationRequested)
            {
                this.task.Wait();
            }
        }
        #endregion Public Methods

        #region Properties

        /// <summary>
        /// The currently ongoing action.
        /// </summary>
        public InstallationTaskAction Action { get; private set; }

        /// <summary>
        /// If an exception occurred during the underlying task, this information is provided. Otherwise null is returned.
        /// </summary>
        public System.Exception Exception
        {
            get
            {
                // Holds an AggregateException from the action when the task faulted, and null
                // otherwise.
                return this.task.Exception;
            }
        }

        /// <summary>
        /// True if this task does not specify its progress.
        /// </summary>
        public bool IsIndeterminate { get; private set; }

        /// <summary>
        /// Returns whether this task requires a reboot after finishing.
        /// </summary>
        public bool IsRebootRequired { get; protected set; }

        /// <summary>
        /// The ISTA package the current <see cref="Action"/> is performed for.
        /// </summary>
        public IIstaPackage Package { get; private set; }

        /// <summary>
        /// The progress in the range between 0 (not started) and 1 (finished).
        /// </summary>
        public double Progress
        {
            get
            {
                return this.progress;
            }

            // Raises PropertyChanged on each set, even for the same value; groups listen for it to
            // recompute their average.
            protected set
            {
                this.progress = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The currently reported progress message. Could be null if none is reported.
        /// </summary>
        public string ProgressMessage
        {
            get
            {
                return this.progressMessage;
            }

            protected set
            {
                this.progressMessage = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The state describes the current state of the instance.
        /// </summary>
        public InstallationTaskState State
        {
            get
            {
                return this.state;
            }

            private set
            {
                this.state = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// The underlying task that gets executed for this IstaInstallationTask.
        /// </summary>
        public Task Task
        {
            get
            {
                return this.task;
            }
        }

        #endregion Properties

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Protected

        protected abstract void DoTaskAction();

        protected CancellationTokenSource CancellationTokenSource
        {
            get
            {
                return this.cancellationTokenSource;
            }
        }

        /// <summary>
        /// Visible only to derived classes in this assembly.
        /// </summary>
        private protected IIstaInstallationsRequirements InstallReq { get; private set; }

        /// <summary>
        /// Waits for a list of tasks to finish.
        /// </summary>
        /// <param name="tasks">The list of tasks to wait for.</param>
        /// <param name="cancellationToken">The cancellation token which cancels the waiting.</param>
        /// <exception cref="OperationCanceledException">Raised if token is cancelled.</exception>
        /// <exception cref="AggregateException">Raised if one task failed.</exception>
        internal static void WaitAll(IEnumerable<IIstaInstallationTaskInternal> tasks, CancellationToken cancellationToken)
        {
            IList<Task> taskList = new List<Task>();
            foreach (var iistaInstallationTask in tasks)
            {
                taskList.Add(iistaInstallationTask.Task);
            }
            // Throws OperationCanceledException when the token is canceled, and AggregateException
            // when a task faults.
            Task.WaitAll(taskList.ToArray(), cancellationToken);
        }

        /// <summary>
        /// Lets the <see cref="InstallReq"/> check the file access for the given file.
        /// </summary>
        /// <param name="sourceFilePath">The file to be checked.</param>
        /// <param name="fileAccess">The required file access.</param>
        /// <param name="fileShare">The required file share mode.</param>
        /// <exception cref="IOException">Is thrown, if the requested file access is not possible.</exception>
        protected void CheckFileAccess(string sourceFilePath,
            FileAccess fileAccess = FileAccess.ReadWrite,
            FileShare fileShare = FileShare.None)
        {
            FileInfo sourceFile = new FileInfo(sourceFilePath);
            // The check receives this task's cancellation source, so canceling the task can also
            // end the check.
            this.InstallReq.CheckFileAccess(sourceFile, fileAccess, fileShare, this.cancellationTokenSource);
        }

        /// <summary>
        /// Called when the progress status changes.
        /// </summary>
        /// <param name="propertyName">The changed property.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            // The handler is copied first so that a subscriber removed on another thread does not
            // cause a null call.
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Protected

        #region Private Methods

        private void FinalizeTask(Task taskToFinalize)
        {
            // Faulted takes precedence over canceled; in every case progress is set to 1
            // afterwards.
            this.State = taskToFinalize.IsFaulted ? InstallationTaskState.Failed : taskToFinalize.IsCanceled ? InstallationTaskState.Canceled : InstallationTaskState.Done;
            this.Progress = 1;
        }

        #endregion Private Methods
    }
}

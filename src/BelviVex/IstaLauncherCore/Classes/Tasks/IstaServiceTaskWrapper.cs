using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    /// <summary>
    /// Wraps IIstaLauncherServiceTask instances and provides the interface of IIstaInstallationTask. This is
    /// used, to combine all ongoing tasks in one common queue.
    /// </summary>
    /// <seealso cref="IstaInstallationTask" />
    internal class IstaServiceTaskWrapper : INotifyPropertyChanged, IIstaInstallationTaskInternal, IIstaInstallationTask, IServiceTaskListener
    {
        /// <summary>
        /// Adapts a task that runs in the external installation service to the local task
        /// interfaces, driven by callbacks from that service.
        /// </summary>
        private double progress;

        private string progressMessage;

        private InstallationTaskState state;

        private readonly IList<Action<Task, object>> continuationActions = new List<Action<Task, object>>();

        public IstaServiceTaskWrapper(IIstaLauncherServiceTask serviceTask)
        {
            this.ServiceTask = serviceTask;
            this.Package = serviceTask.Package;
            this.Action = serviceTask.Action;
            this.IsIndeterminate = false;
            this.State = InstallationTaskState.Queued;
            // Package must not be null here, or reading PackageName throws.
            TricLogger.Debug(nameof(IstaServiceTaskWrapper) + "." + nameof(IstaServiceTaskWrapper), "TaskID: {0} - Action: {1} - Package: '{2}'",
                this.ServiceTask.TaskId, this.Action, this.Package.PackageName);
        }

        #region Events

        public event EventHandler<EventArgs> Started;

        #endregion Events

        #region IIstaInstallationTask

        #region Properties

        /// <summary>
        /// The currently ongoing action.
        /// </summary>
        public InstallationTaskAction Action { get; private set; }

        /// <summary>
        /// ServiceTaskWrapper does not store exception information, so this is always null.
        /// </summary>
        public Exception Exception
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Provides the information, whether this instance is running in an indeterminate mode or not.
        /// Always false in this packaging model.
        /// </summary>
        public bool IsIndeterminate { get; private set; }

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
        /// Returns the cached task of the external ISTA installation service instance.
        /// </summary>
        public IIstaLauncherServiceTask ServiceTask { get; private set; }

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
        /// Not supported for wrapped service tasks.
        /// </summary>
        public Task Task
        {
            get
            {
                // There is no local Task; WaitAll on groups that contain this wrapper would throw
                // here.
                throw new NotSupportedException();
            }
        }

        #endregion Properties

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Methods

        public Task ContinueWith(Action<object> continuationAction)
        {
            throw new NotSupportedException();
        }

        #endregion Methods

        #endregion IIstaInstallationTask

        #region IInstallationTask

        /// <summary>
        /// The actions are kept and run on a final state; the sourceTask given is ignored, and the
        /// wrapper itself is passed as state.
        /// </summary>
        public Task ContinueWith(Action<Task, object> action, IIstaInstallationTask sourceTask)
        {
            this.continuationActions.Add(action);
            return null;
        }
        #region Public Methods

        public void OnMessageChanged(string message)
        {
            this.ProgressMessage = message;
        }

        public void OnProgressChanged(double progress)
        {
            this.Progress = progress;
        }

        public void OnStateChanged(InstallationTaskState state)
        {
            // The previous state is taken from the field before the setter raises the change
            // event.
            InstallationTaskState oldState = this.state;
            this.State = state;
            TricLogger.Debug(nameof(IstaServiceTaskWrapper) + "." + nameof(IstaServiceTaskWrapper.OnStateChanged),
                "TaskID: {0} - State: [{1} -> {2}]",
                this.ServiceTask.TaskId, oldState, this.State);

            switch (state)
            {
                case InstallationTaskState.Done:
                case InstallationTaskState.Failed:
                case InstallationTaskState.Canceled:
                    // Call all registered continuation functions
                    if (this.continuationActions != null)
                    {
                        // Actions run in parallel and are passed a null task; a second final state
                        // runs them all again.
                        Parallel.ForEach(this.continuationActions, action => action(null, this));
                    }
                    break;

                case InstallationTaskState.InProgress:
                    // Started fires only on the first change from Queued to InProgress, not when
                    // work resumes later.
                    if (oldState == InstallationTaskState.Queued)
                    {
                        if(this.Started != null)
                        this.Started(this, EventArgs.Empty);
                    }
                    break;
            }
        }

        /// <summary>
        /// The service runs the work itself; starting and waiting here do nothing.
        /// </summary>
        public void Start()
        {
        }

        public void Wait()
        {
        }
        #endregion Public Methods

        #endregion IInstallationTask

        #region Protected
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Protected
    }
}

using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    /// <summary>
    /// Wrapper class to aggregate multiple tasks and report their combined progress.
    /// </summary>
    internal class IstaServiceTaskGroupWrapper : INotifyPropertyChanged, IIstaInstallationTask, IIstaTaskGroup
    {
        /// <summary>
        /// Groups tasks that it does not start itself and reports their average progress.
        /// </summary>
        private readonly IEnumerable<IIstaInstallationTaskInternal> tasks;

        private double progress;

        private InstallationTaskState state;

        internal IstaServiceTaskGroupWrapper(InstallationTaskAction action,
            IEnumerable<IIstaInstallationTaskInternal> tasks)
        {
            this.IsIndeterminate = false;
            this.Package = null;
            this.ProgressMessage = null;

            this.Action = action;
            this.tasks = tasks;
            // The count is fixed here; tasks added to the sequence later are not counted.
            this.TaskCount = tasks.Count();

            foreach (IIstaInstallationTaskInternal iistaInstallationTask in tasks)
            {
                // The task itself is passed as state, so the continuation can unsubscribe from
                // exactly that task.
                iistaInstallationTask.ContinueWith(this.FinalizeTask, iistaInstallationTask);
                iistaInstallationTask.PropertyChanged += this.TaskOnPropertyChanged;
            }
        }

        #region Public Methods / Properties

        #region Public Methods

        public Task ContinueWith(Action<object> continuationAction)
        {
            // Groups offer no single-action continuation; callers receive null.
            return null;
        }

        #endregion Public Methods

        #region Properties

        #region IIstaInstallationTask

        /// <summary>
        /// The currently ongoing action.
        /// </summary>
        public InstallationTaskAction Action { get; private set; }

        /// <summary>
        /// To allow using single tasks interchangeable with lists of tasks, this is always null in this case.
        /// </summary>
        public IIstaPackage Package { get; private set; }

        /// <summary>
        /// To allow using single tasks interchangeable with lists of tasks, this is always null in this case.
        /// </summary>
        public string ProgressMessage { get; private set; }

        /// <summary>
        /// The average progress of the contained tasks.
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

        #endregion IIstaInstallationTask

        /// <summary>
        /// Provides the information, whether this instance is running in an indeterminate mode or not.
        /// Always false here.
        /// </summary>
        public bool IsIndeterminate { get; private set; }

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
        /// Holds the number of contained tasks.
        /// </summary>
        public int TaskCount { get; private set; }

        #endregion Properties

        #endregion Public Methods / Properties

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Protected

        /// <summary>
        /// Called as soon as a property has changed.
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion Protected

        #region Private Methods

        /// <summary>
        /// Runs once for each contained task when that task ends; recalculates progress and stops
        /// listening to it.
        /// </summary>
        private void FinalizeTask(Task task, object sourceTask)
        {
            this.UpdateProgress();

            IIstaInstallationTaskInternal iistaInstallationTask = sourceTask as IIstaInstallationTaskInternal;
            if (iistaInstallationTask != null)
            {
                iistaInstallationTask.PropertyChanged -= this.TaskOnPropertyChanged;
            }
        }

        private void TaskOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ("Progress".Equals(e.PropertyName))
            {
                this.UpdateProgress();
            }
        }

        private void UpdateProgress()
        {
            // Averages over all tasks, e.g. 1.0, 0.5 and 0 give 0.5; an empty group divides zero
            // by zero.
            this.Progress = this.tasks.Sum(iistaInstallationTaskInternal => iistaInstallationTaskInternal.Progress) / this.tasks.Count();
        }

        #endregion Private Methods
    }
}

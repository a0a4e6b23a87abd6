/*
 * Runs a set of child tasks as one step: the group's own task starts every child, waits for all of
 * them and reports their average progress. Each child gets a continuation and a progress handler
 * before it starts. The continuation refreshes the average and removes the handler again.
 * Cancelling the shared token ends the wait, and the group then rethrows the first failed child's
 * error if there is one.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks
{
    /// <summary>
    /// List of IstaInstallationTask instances to be processed in one ISTA packaging model processing step.
    /// </summary>
    internal class IstaTaskGroup : IstaInstallationTask, IIstaTaskGroup
    {
        private readonly IEnumerable<IIstaInstallationTaskInternal> tasks;

        internal IstaTaskGroup(InstallationTaskAction action,
            IEnumerable<IIstaInstallationTaskInternal> tasks,
            IIstaInstallationsRequirements installReq,
            CancellationTokenSource cancellationTokenSource)
            : base(action, null, installReq, cancellationTokenSource)
        {
            this.tasks = tasks;
        }

        #region Public Properties

        /// <summary>
        /// Holds the number of contained tasks.
        /// </summary>
        public int TaskCount
        {
            get
            {
                // The sequence is enumerated again on each read.
                return this.tasks.Count();
            }
        }

        #endregion Public Properties

        #region Private Methods

        protected override void DoTaskAction()
        {
            foreach (IIstaInstallationTaskInternal iistaInstallationTask in this.tasks)
            {
                // Continuation and handler are attached before Start, so the child cannot report
                // progress or finish before the group listens.
                iistaInstallationTask.ContinueWith(this.FinalizeTask, iistaInstallationTask);
                iistaInstallationTask.PropertyChanged += this.TaskOnPropertyChanged;
                iistaInstallationTask.Start();
            }

            try
            {
                // Blocks until all children end; a cancel request ends the wait with
                // OperationCanceledException, and a failed child surfaces as AggregateException.
                IstaInstallationTask.WaitAll(this.tasks, this.CancellationTokenSource.Token);
            }
            catch (OperationCanceledException ex)
            {
                TricLogger.WarningException(nameof(IstaTaskGroup) + "." + nameof(DoTaskAction), ex);
                // After a cancellation, the error of the first failed task is rethrown if there is
                // one; otherwise the cancellation itself is rethrown.
                var taskException = this.tasks.Where(iistaInstallationTask =>
                                                    iistaInstallationTask.State == InstallationTaskState.Failed)
                                              .Select(iistaInstallationTask => iistaInstallationTask.Exception).FirstOrDefault();
                if (taskException is AggregateException exception)
                {
                    throw exception;
                }

                throw;
            }

            // Reached only when every child completed; with an empty set the wait returns at once
            // and progress goes straight to 1.
            this.Progress = 1;
        }

        #endregion Private methods

        #region Private event handling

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
            // Plain average of child progress, for example 1, 0.5 and 0 give 0.5; it runs only
            // from child events, so an empty set never divides by zero here.
            this.Progress = this.tasks.Sum(iistaInstallationTaskInternal => iistaInstallationTaskInternal.Progress) / this.tasks.Count();
        }
        #endregion Private event handling
    }
}

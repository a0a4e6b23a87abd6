/*
 * Builds an ordered list of installation tasks for one session and runs them in phases. Each
 * constructor fills the list for one kind of run: install or repair of the target software,
 * removal of obsolete packages through the service, or uninstall of given packages. RunTasks runs
 * queued download tasks, then extract tasks, then hands all service task wrappers to the launcher
 * service client in list order, and ends with the cleanup tasks. All tasks share one cancellation
 * source, and a continuation added to each task cancels that source on a fault and advances
 * Progress. CurrentTask and Progress raise PropertyChanged so a view can follow the run.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class IstaInstallationSession : INotifyPropertyChanged, IIstaInstallationSession
    {
        #region Fields

        /// <summary>
        /// Task shown as running: a group wrapper for each phase, single service or cleanup tasks,
        /// and null again when RunTasks ends.
        /// </summary>
        private IIstaInstallationTask currentTask;

        private bool isActive;

        private readonly IIstaInstallationsRequirements installReq;

        private readonly IInstallationProcessCallback installationProcessCallback;

        /// <summary>
        /// Passed to every task the factory creates and to each IstaTaskGroup, so the cancel in
        /// FinalizeTask after one fault reaches all of them.
        /// </summary>
        private readonly CancellationTokenSource istaTaskCancellationTokenSource;

        private readonly IIstaTaskFactory istaTaskFactory;

        private readonly IEnumerable<IIstaPackage> packages;

        private double progress;

        /// <summary>
        /// Holds the tasks in the order the constructor added them; that order decides the order of
        /// service tasks sent to the service and of cleanup tasks.
        /// </summary>
        private readonly IList<IIstaInstallationTaskInternal> tasks;

        /// <summary>
        /// Guards workedTasks and Progress, since several task continuations can finish at the same
        /// time.
        /// </summary>
        private readonly object threadLock = new object();

        /// <summary>
        /// Number of queued tasks at the start of RunTasks, used as the denominator for Progress.
        /// </summary>
        private int totalTasks;

        /// <summary>
        /// Number of tasks whose continuation has run so far.
        /// </summary>
        private int workedTasks;

        private readonly IIstaLauncherServiceClient istaLauncherServiceClient;

        #endregion

        #region ctor

        /// <summary>
        /// Install or repair session. RepairMode is set before the download tasks are created
        /// because the factory receives it. Tasks are added as downloads (plus extracts), service
        /// uninstall tasks for obsolete packages, service install tasks, then one cleanup task over
        /// all packages.
        /// </summary>
        internal IstaInstallationSession(
            IIstaSoftware istaTargetSoftware,
            IIstaInstallationsRequirements installRequirements,
            IIstaLauncherServiceClient istaLauncherServiceClient,
            IInstallationProcessCallback installationProcessCallback,
            IIstaTaskFactory istaTaskFactory,
            bool silentMode,
            bool repairMode)
        {
            IstaTargetSoftware = istaTargetSoftware;
            tasks = new ObservableCollection<IIstaInstallationTaskInternal>();
            installReq = installRequirements;
            this.installationProcessCallback = installationProcessCallback;
            this.istaTaskFactory = istaTaskFactory;
            packages = istaTargetSoftware.GetPackages();
            SilentMode = silentMode;
            RepairMode = repairMode;
            istaTaskCancellationTokenSource = new CancellationTokenSource();
            this.istaLauncherServiceClient = istaLauncherServiceClient;
            AddDownloadAndExtractExeTasks(packages);
            // ObsoletePackages may be null or empty; then no uninstall service tasks are added.
            if (IstaTargetSoftware.ObsoletePackages != null && IstaTargetSoftware.ObsoletePackages.Any())
            {
                AddUninstallServiceTasks(IstaTargetSoftware.ObsoletePackages);
            }

            AddServiceTasks(packages.ToList());
            AddCleanupTask(packages);
        }

        /// <summary>
        /// Session that only removes obsolete packages through the service; IstaTargetSoftware
        /// stays null, RepairMode stays false, and the download and extract phases of RunTasks run
        /// with empty groups.
        /// </summary>
        internal IstaInstallationSession(
            IEnumerable<IIstaPackage> obsoletePackages,
            IIstaInstallationsRequirements installRequirements,
            IIstaLauncherServiceClient istaLauncherServiceClient,
            IInstallationProcessCallback installationProcessCallback,
            IIstaTaskFactory istaTaskFactory,
            bool silentMode)
        {
            tasks = new ObservableCollection<IIstaInstallationTaskInternal>();
            installReq = installRequirements;
            this.installationProcessCallback = installationProcessCallback;
            this.istaTaskFactory = istaTaskFactory;
            packages = obsoletePackages;
            SilentMode = silentMode;
            istaTaskCancellationTokenSource = new CancellationTokenSource();
            this.istaLauncherServiceClient = istaLauncherServiceClient;
            AddUninstallServiceTasks(packages);
        }

        /// <summary>
        /// Uninstall session: downloads each package, then adds an inline-package uninstall task
        /// and one UninstallTask per package. The UninstallTask entries carry the Cleanup action,
        /// so Cleanup runs them after the service phase. SilentMode and RepairMode stay false.
        /// </summary>
        internal IstaInstallationSession(
            IEnumerable<IIstaPackage> uninstallPackages,
            IIstaInstallationsRequirements installRequirements,
            IIstaLauncherServiceClient istaLauncherServiceClient,
            IInstallationProcessCallback installationProcessCallback,
            IIstaTaskFactory istaTaskFactory)
        {
            tasks = new ObservableCollection<IIstaInstallationTaskInternal>();
            installReq = installRequirements;
            this.installationProcessCallback = installationProcessCallback;
            this.istaTaskFactory = istaTaskFactory;
            packages = uninstallPackages;
            istaTaskCancellationTokenSource = new CancellationTokenSource();
            this.istaLauncherServiceClient = istaLauncherServiceClient;
            AddDownloadAndExtractExeTasks(packages);
            AddInlinePackagesUninstall();
            AddUninstallTasks(packages);
        }

        #endregion

        #region implemented interfaces

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Public properties

        public IIstaInstallationTask CurrentTask
        {
            get => currentTask;
            private set
            {
                currentTask = value;
                OnPropertyChanged();
            }
        }

        public DateTime EndDate
        {
            get;
            private set;
        }

        public bool IsActive
        {
            get => isActive;

            internal set
            {
                isActive = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// False while the session is active; otherwise true only when every task reached Done,
        /// which also holds for a session with no tasks.
        /// </summary>
        public bool IsDone
        {
            get
            {
                if (!isActive)
                {
                    return tasks.All(taskItem => taskItem.State == InstallationTaskState.Done);
                }

                return false;
            }
        }

        public IIstaSoftware IstaTargetSoftware { get; private set; }

        public double Progress
        {
            get => progress;

            private set
            {
                progress = value;
                OnPropertyChanged();
            }
        }

        public bool RepairMode { get; }

        public bool SilentMode { get; }

        public DateTime StartDate { get; private set; }

        public IEnumerable<IIstaInstallationTask> Tasks => tasks;

        public bool IsRebootRequired { get; private set; }

        #endregion

        #region Overrides

        /// <summary>
        /// Duration is EndDate minus StartDate; before RunTasks both hold the default value, so it
        /// reads as zero.
        /// </summary>
        public override string ToString()
        {
            IList<string> valuesToExpress = new List<string>();

            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "IsActive: {0}", isActive));
            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "IsDone: {0}", IsDone));
            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "Start date: {0}", StartDate));
            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "End date: {0}", EndDate));
            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "Duration: {0}", EndDate - StartDate));
            valuesToExpress.Add(string.Format(CultureInfo.InvariantCulture, "#Tasks: {0}", tasks.Count));

            return string.Format(CultureInfo.InvariantCulture, "[{0}]", string.Join(", ", valuesToExpress));
        }

        #endregion

        /// <summary>
        /// Adds one download task per package and, right after it, an extract task only for
        /// SystemTs packages whose file name ends in .zip; for example, a SystemTs "x.zip" gives
        /// two tasks and a SystemTs "x.exe" gives one.
        /// </summary>
        internal void AddDownloadAndExtractExeTasks(IEnumerable<IIstaPackage> packages)
        {
            foreach (var istaPackage in packages)
            {
                var downloadTask = istaTaskFactory.CreateTask(InstallationTaskAction.Downloading, istaPackage, installReq, istaTaskCancellationTokenSource, RepairMode);
                AddTask(downloadTask);
                if (istaPackage?.Type?.Value == PackageTypeBase.SystemTs && istaPackage.FileName.EndsWith(".zip"))
                {
                    var extractTask = istaTaskFactory.CreateTask(InstallationTaskAction.Extracting, istaPackage, installReq, istaTaskCancellationTokenSource, RepairMode);
                    AddTask(extractTask);
                }
            }
        }

        /// <summary>
        /// Runs the phases in order and blocks until they finish. Exceptions from the phases are
        /// reported to the callback as one AggregateException rather than rethrown, and cleanup
        /// runs in every case.
        /// </summary>
        internal void RunTasks()
        {
            try
            {
                StartDate = DateTime.Now;
                IsRebootRequired = false;
                // Counted before any phase starts, so tasks of every phase, cleanup included, are
                // in the total; for example, 3 downloads, 2 service tasks and 1 cleanup task give
                // 6.
                totalTasks = tasks.Count(taskItem => taskItem.State == InstallationTaskState.Queued);
                RunTaskGroup(InstallationTaskAction.Downloading);
                RunTaskGroup(InstallationTaskAction.Extracting);
                RunServiceTasks();
            }
            catch (OperationCanceledException operationCanceledException)
            {
                TricLogger.WarningException($"{nameof(IstaInstallationSession)}.{nameof(RunTasks)}", operationCanceledException);

                // Two cases to take into account:
                // * in case the operation is aborted from the user -> the maintenance file must be deleted
                // * user ignored failed file download and we hit a time out. We'll try to get the exception of the failed transfer if possible.
                var aggregatedException = tasks.Where(taskItem => taskItem.State == InstallationTaskState.Failed).Select(taskItem => taskItem.Exception).FirstOrDefault() as AggregateException;
                // Prefers the first failed task's own AggregateException; if there is none, or it
                // is of another type, the cancellation itself is wrapped and reported.
                if (aggregatedException != null)
                {
                    installationProcessCallback.NotifyUserAboutExceptionOccurred(aggregatedException);
                }
                else
                {
                    installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(new[]
                    {
                        operationCanceledException
                    }));
                }
            }
            catch (AggregateException aggregateException)
            {
                TricLogger.WarningException($"{nameof(IstaInstallationSession)}.{nameof(RunTasks)}", aggregateException);
                installationProcessCallback.NotifyUserAboutExceptionOccurred(aggregateException);
            }
            catch (Exception exp)
            {
                installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(new[]
                {
                    exp
                }));
            }
            finally
            {
                // always cleanup after installations
                Cleanup();
                // Cleared after Cleanup because Cleanup sets it to each cleanup task it runs.
                CurrentTask = null;
                EndDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Registers every service wrapper as the listener for its TaskId so callbacks from the
        /// service update that wrapper, then runs all service tasks in one blocking call. Listeners
        /// and Started handlers are removed in finally, even when the call throws.
        /// </summary>
        private void RunServiceTasks()
        {
            var serviceTaskWrappers = tasks.OfType<IstaServiceTaskWrapper>();

            try
            {
                foreach (var serviceTask in serviceTaskWrappers)
                {
                    istaLauncherServiceClient.SetServiceTaskListener(serviceTask.ServiceTask.TaskId, serviceTask);
                    serviceTask.Started += ServiceTaskOnStarted;
                }

                // Extract-action service tasks are shown together as one group; install and
                // uninstall tasks then replace it one by one through ServiceTaskOnStarted.
                CurrentTask = new IstaServiceTaskGroupWrapper(InstallationTaskAction.Extracting, serviceTaskWrappers.Where(wrapper => wrapper.Action == InstallationTaskAction.Extracting));
                var serviceTasks = serviceTaskWrappers.Select(task => task.ServiceTask);
                // The returned reboot flag is kept so IsRebootRequired reflects this run; RunTasks
                // resets it to false before the phases start.
                var result = istaLauncherServiceClient.PerformServiceTasks(serviceTasks, installReq.GetDownloadLocation(), installReq.GetIstaPackagePath(), RepairMode, installReq.IstaLauncherConfig.IsInstallationLogRequired());
                IsRebootRequired = result.IsRebootRequired;
            }
            finally
            {
                istaLauncherServiceClient.ClearServiceTaskListener();
                foreach (var serviceTask in serviceTaskWrappers)
                {
                    serviceTask.Started -= ServiceTaskOnStarted;
                }
            }
        }

        /// <summary>
        /// Only Installing and Deinstalling wrappers become CurrentTask; tasks with other actions
        /// leave the current group shown.
        /// </summary>
        private void ServiceTaskOnStarted(object sender, EventArgs e)
        {
            var serviceTaskWrapper = sender as IstaServiceTaskWrapper;
            if (serviceTaskWrapper != null && serviceTaskWrapper.Action == InstallationTaskAction.Installing)
            {
                CurrentTask = serviceTaskWrapper;
            }

            if (serviceTaskWrapper != null && serviceTaskWrapper.Action == InstallationTaskAction.Deinstalling)
            {
                CurrentTask = serviceTaskWrapper;
            }
        }

        /// <summary>
        /// Runs each queued Cleanup-action task one after another and waits for each. A failed task
        /// is logged and the rest still run; the outer catch logs any other error so nothing
        /// escapes the finally block of RunTasks.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                // Execute cleanup tasks
                foreach (var task in tasks.Where(taskItem => taskItem.Action == InstallationTaskAction.Cleanup && taskItem.State == InstallationTaskState.Queued))
                {
                    CurrentTask = task;
                    task.Start();
                    try
                    {
                        task.Wait();
                    }
                    catch (AggregateException exp)
                    {
                        // The task stays failed, and the remaining cleanup tasks still run.
                        TricLogger.WarningException($"{nameof(IstaInstallationSession)}.{nameof(Cleanup)}", exp);
                    }
                }
            }
            catch (Exception exp)
            {
                TricLogger.WarningException($"{nameof(IstaInstallationSession)}.{nameof(Cleanup)}", exp);
            }
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void AddTask(IIstaInstallationTaskInternal task)
        {
            // The task itself is passed as state, and FinalizeTask runs when it ends, so each
            // finished task counts toward Progress.
            task.ContinueWith(FinalizeTask, task);
            this.tasks.Add(task);
        }

        private void AddUninstallServiceTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            foreach (var serviceTask in istaLauncherServiceClient.UninstallServiceTasks(istaPackages))
            {
                IIstaInstallationTaskInternal task = new IstaServiceTaskWrapper(serviceTask);
                AddTask(task);
            }
        }

        private void AddUninstallTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            foreach (var iistaPackage in istaPackages)
            {
                IIstaInstallationTaskInternal task = new UninstallTask(InstallationTaskAction.Cleanup, iistaPackage, installReq);
                AddTask(task);
            }
        }

        private void AddInlinePackagesUninstall()
        {
            IIstaInstallationTaskInternal task = new UninstallInlinePackageTask(InlinePackageType.ExecutionBreak, installReq);
            AddTask(task);
        }

        private void AddServiceTasks(List<IIstaPackage> istaPackages)
        {
            TricLogger.Info($"{nameof(IstaInstallationSession)}.{nameof(AddServiceTasks)}()", $"Set not needed dependencies to null otherwise it can end up in {nameof(System.Xml.XmlDictionaryReaderQuotas)} exception (see ISTA-13710).");
            // This list holds the same package objects as packages, so the cleared Alternative and
            // DependencyList stay null for the rest of the session, including for the cleanup
            // task.
            istaPackages.ForEach(package =>
            {
                (package as IstaPackage).Alternative = null;
                (package as IstaPackage).DependencyList = null;
            });

            foreach (var serviceTask in istaLauncherServiceClient.GetServiceTasks(istaPackages))
            {
                IIstaInstallationTaskInternal task = new IstaServiceTaskWrapper(serviceTask);
                AddTask(task);
            }
        }

        private void AddCleanupTask(IEnumerable<IIstaPackage> packages)
        {
            IIstaInstallationTaskInternal task = new CleanupTask(InstallationTaskAction.Cleanup, packages, installReq);
            AddTask(task);
        }

        /// <summary>
        /// Continuation for each task: a fault cancels the shared token source so the session's
        /// other tasks stop, then progress moves one step.
        /// </summary>
        private void FinalizeTask(Task task, object sourceTask)
        {
            if (task != null && task.IsFaulted)
            {
                istaTaskCancellationTokenSource.Cancel();
            }

            UpdateProgress();
        }

        private void RunTaskGroup(InstallationTaskAction action)
        {
            // Service wrappers are left out because RunServiceTasks runs them, and only tasks
            // still Queued are picked.
            var taskList = new List<IIstaInstallationTaskInternal>(tasks.Where(taskItem => !(taskItem is IstaServiceTaskWrapper) && taskItem.Action == action && taskItem.State == InstallationTaskState.Queued));
            var taskGroup = new IstaTaskGroup(action, taskList, this.installReq, istaTaskCancellationTokenSource);
            CurrentTask = taskGroup;
            taskGroup.Start();
            taskGroup.Wait();

            // if a task was cancelled the user interrupted the process
            if (tasks.Any(taskItem => taskItem.State == InstallationTaskState.Canceled))
            {
                // A canceled task anywhere in the list, not only in this group, aborts the run.
                throw new IstaLauncher.Contract.Exceptions.InstallationAbortedException();
            }
        }

        private void UpdateProgress()
        {
            lock (threadLock)
            {
                workedTasks++;
                // For example, with totalTasks 4, the third finished task gives 3 / 4.0 = 0.75.
                Progress = workedTasks / (double)totalTasks;
            }
        }
    }
}

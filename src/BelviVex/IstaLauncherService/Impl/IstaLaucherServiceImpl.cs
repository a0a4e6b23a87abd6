/*
 * Plans and runs package deinstallation, extraction and installation for a WCF service, and writes
 * launcher settings to the registry. GetServiceTasks and UninstallServiceTasks turn packages into
 * queued task records. PerformServiceTasks then runs those records in a fixed order: deinstalling
 * one at a time, extracting in parallel, then installing one at a time, and it reports every state
 * change through a callback channel. One registry helper and the optional LauncherCallback are
 * shared by every call. Each failure that reaches a public try/catch is logged and turned by
 * CreateFaultException into a FaultException, so it can cross the WCF boundary.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    // ConcurrencyMode.Reentrant is needed, so the service can send messages to the WPF frontend while executing the task, 
    // without the need to decorate the operation contracts with OperationContractAttribute.IsOneWay = true.
    // Non one way communication allows exceptions to "bubble" through the proxy-chain.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class IstaLaucherServiceImpl : IIstaLauncherService
    {
        /// <summary>
        /// Created once in the constructor; with InstanceContextMode.Single this one helper serves
        /// every client call.
        /// </summary>
        private readonly IstaRegistryInternal istaRegistry;

        // used when service is not self-hosted, e.g. hosted inside system process
        public IIstaLauncherServiceCallback LauncherCallback { get; set; }

        /// <summary>
        /// Used only by RemoveSwiData to find the folder under PSdZ; a package type without an
        /// entry makes the indexer throw KeyNotFoundException, which is reported as a generic
        /// fault.
        /// </summary>
        private IDictionary<PackageTypeBase, string> packaTypeToPsdzPathMapping = new Dictionary<PackageTypeBase, string>
        {
            { PackageTypeBase.SwiData, "data_swi" },
            { PackageTypeBase.SwiDataMR, "data_swi_ux" },
            { PackageTypeBase.SwiDataRSU, "data_swi_rsu" }
        };

        public IstaLaucherServiceImpl()
        {
            istaRegistry = new IstaRegistryInternal();
        }

        /// <summary>
        /// Builds extraction tasks first and then one install task per package, so a package can
        /// appear in two tasks with different Guids. For example, [DiagnoseData, InlinePackage]
        /// gives Extracting(DiagnoseData), Installing(DiagnoseData) and Installing(InlinePackage).
        /// Empty input gives an empty list. The order within the list does not drive execution,
        /// because PerformServiceTasks filters by Action.
        /// </summary>
        public IEnumerable<IIstaLauncherServiceTask> GetServiceTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            try
            {
                var packages = new List<IIstaLauncherServiceTask>();
                AddExtractingPackageTask(packages, istaPackages);
                AddInstallationPackageTask(packages, istaPackages);

                return packages;
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(GetServiceTasks), "Exception occurred: {0}", ex);
                // CreateFaultException returns the fault rather than throwing it, so the throw
                // here is what reaches the client.
                throw CreateFaultException(ex);
            }
        }

        public IEnumerable<IIstaLauncherServiceTask> UninstallServiceTasks(IEnumerable<IIstaPackage> istaPackages)
        {
            try
            {
                // The lock file exists only while the task list is being built; the finally
                // removes it on both success and failure.
                IstaLock.WriteIstaLockFile();

                var packages = new List<IIstaLauncherServiceTask>();
                AddUninstallingPackageTask(packages, istaPackages);
                return packages;
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(UninstallServiceTasks), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
            finally
            {
                IstaLock.RemoveIstaLockFile();
            }
        }

        /// <summary>
        /// The tasks sequence is enumerated several times (each Where, each Count, each loop and
        /// the final cleanup), so it must yield the same items each time it is enumerated.
        /// </summary>
        public InstallationResult PerformServiceTasks(IEnumerable<IIstaLauncherServiceTask> tasks, string downloadLocation, string extractionLocation, bool repairMode, bool isInstallationLogRequired)
        {
            //collect exceptions due parallel extraction
            ConcurrentQueue<System.Exception> exceptions = new ConcurrentQueue<System.Exception>();
            // IsRebootRequired starts false and is only ever ORed with per-package results, so one
            // package needing a reboot sets it for the whole run.
            InstallationResult installationResult = new InstallationResult();

            // This write is outside the try, so if it throws, neither the final cleanup nor the
            // lock removal in the finally runs.
            IstaLock.WriteIstaLockFile();
            try
            {
                IIstaLauncherServiceCallback callback = null;

                // Inside a WCF call the duplex callback channel of the caller is used; otherwise
                // the host-supplied LauncherCallback is used. If neither is available, callback
                // stays null and the next dereference fails the whole call.
                if (OperationContext.Current != null)
                {
                    callback = OperationContext.Current.GetCallbackChannel<IIstaLauncherServiceCallback>();
                }
                else
                {
                    callback = LauncherCallback;
                }

                // One token source is shared by every task object and by the parallel loop, so a
                // Cancel from any failing extraction stops the others and every later step.
                var taskCanceller = new CancellationTokenSource();
                // The checker is shared by every task and asks the client, through the callback,
                // whether to go on after a file access error.
                var fileAccessChecker = new FileAccessChecker(callback.ContinueAfterErrorAccessingFile);

                // Perform uninstallation
                var deinstallTasks = tasks.Where(iistaLauncherServiceTask => iistaLauncherServiceTask.Action == InstallationTaskAction.Deinstalling);
                // Read once and reused for every deinstall task.
                string installationLocation = istaRegistry.GetIstaInstallationLocation();

                TricLogger.Info(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Start Deinstallation. Number of jobs: {0}", deinstallTasks.Count());

                // Runs serially. Any exception is rethrown after the state report, so a single
                // failed deinstall skips all extraction and installation and goes straight to the
                // outer catch and the final cleanup.
                foreach (var task in deinstallTasks)
                {
                    var taskId = task.TaskId;
                    try
                    {
                        callback.OnStateChanged(taskId, InstallationTaskState.InProgress);
                        new DeInstallPackageTask(task, installationLocation, fileAccessChecker, callback, taskCanceller).DoTaskAction();
                        callback.OnStateChanged(taskId, InstallationTaskState.Done);

                        // clean registry, otherwise SIA will try to install the deleted CultureInfos to group 14 !
                        istaRegistry.RemoveLocalizedPackageVersion(task.Package.CultureInfos);
                    }
                    catch (OperationCanceledException)
                    {
                        // Reports Canceled and replaces the cancellation with
                        // InstallationAbortedException, which CreateFaultException maps to its own
                        // typed fault.
                        callback.OnStateChanged(taskId, InstallationTaskState.Canceled);
                        throw new InstallationAbortedException();
                    }
                    catch (Exception)
                    {
                        callback.OnStateChanged(taskId, InstallationTaskState.Failed);
                        // A bare throw keeps the original exception and its stack trace for the
                        // outer catch.
                        throw;
                    }
                }

                // Perform parallel extraction
                var extractionTasks = tasks.Where(iistaLauncherServiceTask => iistaLauncherServiceTask.Action == InstallationTaskAction.Extracting);

                var extractOptions = new ParallelOptions();
                // When this token is cancelled, Parallel.ForEach stops starting new iterations and
                // throws OperationCanceledException. This is why the outer catch for that type
                // looks in the exceptions queue for the real cause.
                extractOptions.CancellationToken = taskCanceller.Token;

                TricLogger.Info(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Start parallel extraction. Number of jobs: {0}", extractionTasks.Count());

                // Exceptions thrown inside the body are caught there, so the loop itself can only
                // end normally or end through cancellation. The completion message is logged only
                // when the loop ran to its end.
                if (Parallel.ForEach(extractionTasks, extractOptions, (task) =>
                        {
                        try
                        {
                            PerformExtraction(task, downloadLocation, extractionLocation, fileAccessChecker, callback, taskCanceller);
                        }
                        catch (OperationCanceledException)
                        {
                            // A cancellation seen inside one extraction is recorded as an abort,
                            // but it does not call Cancel itself.
                            exceptions.Enqueue(new InstallationAbortedException());
                        }
                        catch (Exception exception) 
                        {
                            // The real failure is queued before Cancel is called, so when the
                            // outer catch sees the cancellation, the cause is already in the
                            // queue.
                            exceptions.Enqueue(exception);
                            taskCanceller.Cancel();
                        }
                        
                    }).IsCompleted)
                {
                    TricLogger.Info(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Extraction completed.");
                }

                // Perform installation
                var installTasks = tasks.Where(iistaLauncherServiceTask => iistaLauncherServiceTask.Action == InstallationTaskAction.Installing);
                TricLogger.Info(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Start installation. Number of jobs: {0}", installTasks.Count());

                // Installs run one after another in enumeration order, and each one reuses the
                // extraction output produced above.
                foreach (var task in installTasks)
                {
                    var taskId = task.TaskId;

                    try
                    {
                        callback.OnStateChanged(taskId, InstallationTaskState.InProgress);
                        // GetInstallLocation chooses the target folder per task, because inline
                        // packages have their own location.
                        var pkgTask = new InstallPackageTask(task, downloadLocation, extractionLocation, GetInstallLocation(task), repairMode, isInstallationLogRequired, fileAccessChecker, callback, taskCanceller);
                        pkgTask.DoTaskAction();

                        // set isRebootRequired flag
                        installationResult.IsRebootRequired = installationResult.IsRebootRequired || pkgTask.IsRebootRequired;

                        // Done is sent before the registry writes below; if one of them throws,
                        // the catch then sends Failed for the same task.
                        callback.OnStateChanged(taskId, InstallationTaskState.Done);

                        // write Equivalent ISTAP Version into registry
                        if (!string.IsNullOrEmpty(pkgTask.EquivalentIstapVersion))
                        {
                            TricLogger.Info($"IstaLauncherServiceImpl.{nameof(PerformServiceTasks)}()",
                                            "Writes the Equivalent ISTA/P Version {0} into the Registry", pkgTask.EquivalentIstapVersion);
                            // Written only for packages that report a non-empty value; a later
                            // package with a value overwrites an earlier one.
                            istaRegistry.SetEquivalentIstapVersion(pkgTask.EquivalentIstapVersion);
                        }

                        // Stores the package version and, for SWI packages, also changes the
                        // programming and PSdZ path settings.
                        WritePackageVersionToRegistry(task.Package);                        
                    }
                    catch (OperationCanceledException)
                    {
                        callback.OnStateChanged(taskId, InstallationTaskState.Canceled);
                        throw new InstallationAbortedException();
                    }
                    catch (Exception)
                    {
                        callback.OnStateChanged(taskId, InstallationTaskState.Failed);
                        throw;
                    }
                    finally
                    {
                        // The extracted folder is deleted right after each install, whether it
                        // succeeds or fails. The exception is DiagnoseDataDelta, whose folder
                        // stays until the final cleanup in the outer finally.
                        if (task.Package.Type.Value != PackageTypeBase.DiagnoseDataDelta)
                        {
                            PerformCleanup(task, extractionLocation);
                        }
                    }
                }
                TricLogger.Info(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Installation completed.");
                return installationResult;
            }
            catch (OperationCanceledException ex)
            {
                // This catch is reached mainly through the parallel loop, since cancellations
                // inside the serial loops are rethrown as InstallationAbortedException.
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "OperationCanceledException occurred.");
                if (exceptions.Count > 0)
                {
                    // The queue keeps enqueue order across threads, and CreateFaultException keeps
                    // only the first inner exception. With a queue of
                    // [InstallationAbortedException, ExtractingPackageException], the client
                    // receives the abort fault.
                    throw CreateFaultException(new AggregateException(exceptions));

                }
                else
                {
                    throw CreateFaultException(ex);
                } 
              
            }
            catch (Exception ex)
            {
                // Every other failure, including the rethrown task failures and aborts, is logged
                // here with its full details before conversion.
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
            finally
            {
                TricLogger.Debug(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Final cleanup started.");
                // Cleans up for every task, whatever its action. When a package has both an
                // extraction task and an install task, the second call finds no folder and does
                // nothing.
                foreach (IIstaLauncherServiceTask task in tasks)
                {
                    PerformCleanup(task, extractionLocation);
                }

                // The lock is removed only after all temporary folders are gone.
                IstaLock.RemoveIstaLockFile();
                TricLogger.Debug(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformServiceTasks), "Final cleanup finished.");
            }
        }

        /// <summary>
        /// Deletes the folder at extractionLocation joined with the package name, so "X" and
        /// package "P" give "X\P". Any error is logged as a warning and swallowed, so one failed
        /// delete neither stops the other cleanups nor replaces the exception being propagated.
        /// </summary>
        private static void PerformCleanup(IIstaLauncherServiceTask installTask, string extractionLocation)
        {
            try
            {
                string tmpExtractionDirectory = Path.Combine(extractionLocation, installTask.Package.PackageName);
                if (Directory.Exists(tmpExtractionDirectory))
                {
                    Directory.Delete(tmpExtractionDirectory, recursive: true);
                    TricLogger.Debug(nameof(IstaLaucherServiceImpl) + "." + nameof(PerformCleanup), "Deleted temporary directory: '{0}'", tmpExtractionDirectory);
                }
            }
            catch (System.Exception ex) 
            { 
                TricLogger.WarningException($"{nameof(IstaLaucherServiceImpl)}.{nameof(PerformCleanup)}", ex);
            }
        }

        private string GetInstallLocation(IIstaLauncherServiceTask task)
        {
            // The null-conditional chain makes a null task or package compare unequal to
            // InlinePackage, so those fall through to the ISTA installation location.
            if (task?.Package?.Type.Value == PackageTypeBase.InlinePackage)
            {
                // Inline packages are installed where the registry records their InlineType, not
                // under the ISTA folder.
                return istaRegistry.GetInstallationLocation(task.Package.Type.InlineType.Value);
            }
            else
            {
                return istaRegistry.GetIstaInstallationLocation();
            }
        }

        public void SaveSharedStorageCredentials(string username, string encryptedPassword)
        {
            try
            {
                // The user name is written first; if writing the password then fails, the new user
                // name stays in the registry.
                istaRegistry.SetSharedStorageUser(username);
                istaRegistry.SetSharedStoragePassword(encryptedPassword);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SaveSharedStorageCredentials), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }
        
        /// <summary>
        /// Hour and minute are passed on without any range check here. The days are copied into a
        /// HashSet, which drops duplicates, and a null days argument throws and becomes a fault. A
        /// null isAutoUpdateEnabled leaves the stored flag unchanged.
        /// </summary>
        public void SaveUpdateSchedulerSettings(int hour, int minute, IEnumerable<DayOfWeek> days, bool? isAutoUpdateEnabled)
        {
            try
            {
                istaRegistry.SetUpdateHour(hour);
                istaRegistry.SetUpdateMinute(minute);
                istaRegistry.SetUpdateDays(new HashSet<DayOfWeek>(days));
                if (isAutoUpdateEnabled.HasValue)
                {
                    istaRegistry.SetAutoUpdateEnabled(isAutoUpdateEnabled.Value);
                }
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SaveUpdateSchedulerSettings), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }

        /// <summary>
        /// Thin wrapper that only converts registry errors into a fault; the setters below follow
        /// the same pattern.
        /// </summary>
        public void SetProgrammingEnabled(bool value)
        {
            try
            {
                istaRegistry.SetProgrammingEnabled(value);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SetProgrammingEnabled), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }

        public void RemoveSwiData(PackageTypeBase packageType)
        {
            try
            {
                // The lookup runs before any change, so an unmapped package type fails before the
                // registry or files are touched.
                string swiPath = Path.Combine(istaRegistry.GetIstaInstallationLocation(), "PSdZ", packaTypeToPsdzPathMapping[packageType]);
                istaRegistry.DeleteProgrammingEnabled(packageType);
                // The registry is changed before any file is deleted: the programming entry for
                // this type is removed and the data path is reset to the base PSdZ data folder. If
                // deletion fails later, these changes remain.
                istaRegistry.SetPsdzDataPath("..\\..\\..\\PSdZ\\data");
                TricLogger.Info("IstaLauncherServiceImpl." + nameof(RemoveSwiData) + "()", "start removing all files from {0}", swiPath);
                // Files are deleted one by one before the directory tree, and deletion stops at
                // the first file that cannot be removed. A missing folder also throws here, after
                // the registry changes above.
                DeleteAllSwiFiles(Directory.EnumerateFiles(swiPath, "*.*", SearchOption.AllDirectories));
                Directory.Delete(swiPath, true);
                TricLogger.Info("IstaLauncherServiceImpl." + nameof(RemoveSwiData) + "()", "All files from {0} are successfully removed", swiPath);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(RemoveSwiData) + "()", "Exception occured: {0}", ex);
                throw CreateFaultException(ex);
            }

        }

        public void SetBetaTestEnabled(bool value)
        {
            try
            {
                istaRegistry.SetBetaTestEnabled(value);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SetBetaTestEnabled), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }

        public void SetUninstallablePackagesInRegistry(List<String> notAvailablePackageNames, List<String> notPublishedPackageNames)
        {
            try
            {
                istaRegistry.SetUninstallablePackagesInRegistry(notAvailablePackageNames, notPublishedPackageNames);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SetUninstallablePackagesInRegistry), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }

        public void SetIstaUpdateAvailability(string updateValue)
        {
            try
            {
                istaRegistry.SetIstaUpdateAvailability(updateValue);
            }
            catch (Exception ex)
            {
                TricLogger.Error(nameof(IstaLaucherServiceImpl) + "." + nameof(SetIstaUpdateAvailability), "Exception occurred: {0}", ex);
                throw CreateFaultException(ex);
            }
        }

        /// <summary>
        /// Writes the lock without removing it. Unlike the other operations there is no try/catch,
        /// so a failure is not converted into a typed fault.
        /// </summary>
        public void WriteISTALockFile()
        {
            TricLogger.Info($"IstaLauncherServiceImpl.{nameof(WriteISTALockFile)}()", $"writes ISTA Lockfile ");
            IstaLock.WriteIstaLockFile();
        }

        public void SetInstallationStatus(string value)
        {
            const string keyName = "IXVIVAN.BelviVex.IstaLauncher.InstallationStatus";
            // Opened for writing outside the try block, so an exception from opening the key
            // itself is not caught below. A missing key returns null, and nothing is written.
            Microsoft.Win32.RegistryKey installationKey64bit = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            "Software\\IXVIVAN\\ISPI\\TRIC\\ISTALauncher", true);
            try
            {
                if (installationKey64bit != null)
                {
                    // When the value already exists and is equal to the new one, nothing is
                    // written, but the status is still logged as set.
                    var oldStatus = (string)installationKey64bit.GetValue(keyName);
                    if (null != oldStatus)
                    {
                        // Update status value only if it has been really changed
                        if (oldStatus != value)
                        {
                            installationKey64bit.SetValue(keyName, value, Microsoft.Win32.RegistryValueKind.String);
                        }
                    }
                    else
                    {
                        // When the value is missing, a subkey with the same name is created and
                        // then the string value is written on the parent key.
                        installationKey64bit.CreateSubKey(keyName);
                        TricLogger.Info($"IstaLauncherServiceImpl.{nameof(SetInstallationStatus)}",
                            $"RegsitryKey InstallationStatus created");
                        installationKey64bit.SetValue(keyName, value, Microsoft.Win32.RegistryValueKind.String);
                    }
                    TricLogger.Info($"IstaLauncherServiceImpl.{nameof(SetInstallationStatus)}",
                        "RegsitryKey InstallationStatus set to: {0}", value);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller is never told that the status was not
                // stored.
                TricLogger.ErrorException(nameof(SetInstallationStatus), ex);
            }
            finally
            {
                // Closed in finally so the key handle is released on every path, including the
                // null case.
                installationKey64bit?.Close();
            }
        }

        /// <summary>
        /// registers an url with given parameter using the netsh command
        /// </summary>
        /// <param name="urlStr"></param>
        public void RegisterURL(string urlStr)
        {
            TricLogger.Info($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "register URL {0} ", urlStr);
            try
            {
                // The URL is placed inside double quotes in the netsh arguments, so a quote inside
                // it would end that argument early; such input is skipped with an error log. A
                // null URL passes this check and is formatted as an empty value.
                if (urlStr != null && urlStr.Contains("\""))
                {
                    TricLogger.Error($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "URL contains invalid characters, registration skipped.");
                    return;
                }
                Process process = new Process();
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                // Both streams are redirected and read asynchronously through these handlers, so
                // netsh cannot block on a full output buffer while WaitForExit waits.
                process.OutputDataReceived += (sender, e) => 
                { 
                    if (!string.IsNullOrEmpty(e.Data))
                        TricLogger.Info($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "standard output: {0}", e.Data); 
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        TricLogger.Error($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "standard error: {0}", e.Data);
                };
                process.StartInfo.FileName = "netsh.exe";
                // For a URL U, the arguments read: http add urlacl url="U" followed by the fixed
                // sddl text.
                process.StartInfo.Arguments = $"http add urlacl url=\"{urlStr}\" sddl=D:(A;;GX;;;S-1-1-0)";
                bool success = process.Start();
                // Asynchronous reading can begin only after Start, which is why these calls come
                // right after it.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                int exitCode = process.ExitCode;
                if(!success)
                {
                    TricLogger.Error($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "URL registration returned an error!");
                }
                // Only exit code 0 counts as success; any other code is logged as a warning and
                // not raised to the caller.
                if (exitCode == 0)
                {
                    TricLogger.Info($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", $"URL registration finished successfully!");
                }
                else
                {
                    TricLogger.Warning($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", "URL registration finished with error code {0}!", exitCode);
                }              
            }
            catch (Exception ex)
            {
                // Every exception, including a failure to start netsh, is logged and swallowed, so
                // RegisterURL never throws.
                TricLogger.ErrorException($"IstaLauncherServiceImpl.{nameof(RegisterURL)}()", ex);
            }
        }

        /// <summary>
        /// Only localized and logistic data packages are removed through deinstall tasks. All other
        /// types are silently skipped.
        /// </summary>
        private static void AddUninstallingPackageTask(
            IList<IIstaLauncherServiceTask> serviceTasks,
            IEnumerable<IIstaPackage> packages)
        {
            foreach (IIstaPackage package in packages)
            {
                switch (package.Type.Value)
                {
                    case PackageTypeBase.DiagnoseLocalizedData:
                    case PackageTypeBase.LogisticData:
                    case PackageTypeBase.EgsLogisticData:
                        // Each task gets a fresh Guid, progress 0 and state Queued;
                        // PerformServiceTasks later matches it by Action.
                        IIstaLauncherServiceTask task = new IstaLauncherServiceTask
                        {
                            TaskId = Guid.NewGuid(),
                            Action = InstallationTaskAction.Deinstalling,
                            Package = package,
                            Progress = 0,
                            State = InstallationTaskState.Queued
                        };
                        serviceTasks.Add(task);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only the eight listed types get an extraction task. Other types, such as
        /// DiagnoseLocalizedData or InlinePackage, get only the install task added later.
        /// </summary>
        private static void AddExtractingPackageTask(
            IList<IIstaLauncherServiceTask> serviceTasks,
            IEnumerable<IIstaPackage> packages)
        {
            foreach (IIstaPackage package in packages)
            {
                switch (package.Type.Value)
                {
                    case PackageTypeBase.DiagnoseData:
                    case PackageTypeBase.DiagnoseDataDelta:
                    case PackageTypeBase.LogisticData:
                    case PackageTypeBase.EgsLogisticData:
                    case PackageTypeBase.SwiData:
                    case PackageTypeBase.SwiDataRSU:
                    case PackageTypeBase.SwiDataMR:
                    case PackageTypeBase.LogisticBase:
                        IIstaLauncherServiceTask task = new IstaLauncherServiceTask
                        {
                            TaskId = Guid.NewGuid(),
                            Action = InstallationTaskAction.Extracting,
                            Package = package,
                            Progress = 0,
                            State = InstallationTaskState.Queued
                        };
                        serviceTasks.Add(task);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// No filtering here: every package gets an install task, including types that had no
        /// extraction task.
        /// </summary>
        private static void AddInstallationPackageTask(
            IList<IIstaLauncherServiceTask> serviceTasks,
            IEnumerable<IIstaPackage> packages)
        {
            foreach (IIstaPackage package in packages)
            {
                IIstaLauncherServiceTask task = new IstaLauncherServiceTask
                {
                    TaskId = Guid.NewGuid(),
                    Action = InstallationTaskAction.Installing,
                    Package = package,
                    Progress = 0,
                    State = InstallationTaskState.Queued
                };
                serviceTasks.Add(task);
            }            
        }

        /// <summary>
        /// returns the first inner exception that is not of type System.AggregateException
        /// </summary>
        /// <param name="aggregateException"></param>
        /// <returns>the first inner exception that is not of type System.AggregateException</returns>
        private static Exception GetInnerException(AggregateException aggregateException)
        {
            // Descends through InnerException, which for an AggregateException is its first inner
            // exception. Agg(Agg(X, Y), Z) therefore yields X.
            if (aggregateException.InnerException is AggregateException)
            {
                return GetInnerException((AggregateException)aggregateException.InnerException);
            }
            return aggregateException.InnerException;
        }

        private static Exception CreateFaultException(Exception error)
        {
            // Logs the type as received, before any AggregateException unwrapping.
            TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                             "Called with exception of type: {0}",
                             error.GetType());

            Exception innerException = error;
            // After unwrapping, only the first innermost exception decides the fault type; all the
            // other inner exceptions are dropped.
            if (innerException is AggregateException)
            {
                innerException = GetInnerException((AggregateException)innerException);
            }

            // The checks run in this order and the first match wins, so each fault carries the
            // same exception object that was thrown.
            if (innerException is InstallationAbortedException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<InstallationAbortedException> created.");
                return new FaultException<InstallationAbortedException>((InstallationAbortedException)innerException);
            }
            if (innerException is InstallationException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<InstallationException> created.");
                return new FaultException<InstallationException>((InstallationException)innerException);
            }
            if (innerException is ExtractingPackageException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<ExtractingPackageException> created.");
                return new FaultException<ExtractingPackageException>((ExtractingPackageException)innerException);
            }
            if (innerException is FileIntegrityException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<FileIntegrityException> created.");
                return new FaultException<FileIntegrityException>((FileIntegrityException)innerException);
            }
            if (innerException is MissingPackageException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<MissingPackageException> created.");
                return new FaultException<MissingPackageException>((MissingPackageException)innerException);
            }
            if (innerException is DeltaDbUpdateFailedException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException),
                                 "FaultException<DeltaDbUpdateFailedException> created.");
                return new FaultException<DeltaDbUpdateFailedException>((DeltaDbUpdateFailedException)innerException);
            }
            if (innerException is DeltaDbUpdateArgumentException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException) + "()",
                    "FaultException<DeltaBdUpdateArgumentException> created");
                return new FaultException<DeltaDbUpdateArgumentException>((DeltaDbUpdateArgumentException)innerException);
            }
            if (innerException is InvalidPackageSignatureException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException) + "()",
                    "FaultException<InvalidPackageSignatureException> created");
                return new FaultException<InvalidPackageSignatureException>((InvalidPackageSignatureException)innerException);
            }
            if (innerException is CorruptIstaPackageException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException) + "()",
                    "FaultException<CorruptIstaPackageException> created");
                return new FaultException<CorruptIstaPackageException>((CorruptIstaPackageException)innerException);
            }
            if (innerException is FileNotFoundException)
            {
                TricLogger.Debug("IstaLauncherServiceImpl." + nameof(CreateFaultException) + "()",
                    "FaultException<MissingFileException> created");
                // A FileNotFoundException is reduced to a MissingFileException that carries only
                // the file name.
                return new FaultException<MissingFileException>(new MissingFileException(((FileNotFoundException)innerException).FileName));
            }
            // Fallback for every other type: an untyped fault whose reason text is the full
            // ToString of the exception, including its stack trace.
            return new FaultException(new FaultReason(innerException.ToString()));
        }

        private static void PerformExtraction(IIstaLauncherServiceTask task, string srcPackagePath, string destExtractionPath, FileAccessChecker fileAccessChecker, IIstaLauncherServiceCallback callback, CancellationTokenSource cancellationTokenSource)
        {
            // Called from parallel iterations, so the checker, callback and token source passed in
            // are shared across threads.
            new ExtractingPackageTask(task, srcPackagePath, destExtractionPath, fileAccessChecker, callback, cancellationTokenSource).DoTaskAction();
        }
        
        private void WritePackageVersionToRegistry(IIstaPackage package)
        {
            // The version is stored for every installed package; only the SWI types below also
            // change the programming settings.
            istaRegistry.StorePackageVersion(package);
            switch (package.Type.Value)
            {
                case PackageTypeBase.SwiData:
                case PackageTypeBase.SwiDataRSU:
                    // SwiData and SwiDataRSU both point the PSdZ data path at data_swi, while
                    // SwiDataMR uses data_swi_ux.
                    WriteSwiKeysToRegistry("..\\..\\..\\PSdZ\\data_swi");
                    break;
                case PackageTypeBase.SwiDataMR:
                    WriteSwiKeysToRegistry("..\\..\\..\\PSdZ\\data_swi_ux");
                    break;
                default:
                    break;
            }
        }

        private void WriteSwiKeysToRegistry(string psdzPath)
        {
            // Programming is enabled first and then the path is set; if setting the path throws,
            // programming stays enabled.
            istaRegistry.SetProgrammingEnabled(true);
            istaRegistry.SetPsdzDataPath(psdzPath);
        }

        private void DeleteAllSwiFiles(IEnumerable<string> swiFiles)
        {
            TricLogger.Debug("IstaLauncherServiceImpl." + nameof(DeleteAllSwiFiles) + "()", "called.");
            // A full garbage collection is forced before any file is deleted.
            GC.Collect();
            foreach (string file in swiFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    TricLogger.ErrorException("IstaLauncherServiceImpl." + nameof(DeleteAllSwiFiles) + "()", ex);
                    // The first failure is logged and rethrown, so later files stay in place and
                    // RemoveSwiData skips its directory delete.
                    throw ex;
                }
            }
        }
    }
}

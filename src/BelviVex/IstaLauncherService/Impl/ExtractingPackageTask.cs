/*
 * Extracts a package archive from srcPackagePath into a subfolder named after the package and
 * reports state to the callback. DoTaskAction first requires exclusive access to the archive.
 * StartDecompressingPackage then calls TricPackagingManager.Decompress and passes this task as the
 * progress listener. Because of that, every progress report checks the cancellation token. A
 * FileFormatException deletes the archive and throws CorruptIstaPackageException. Cancellation is
 * rethrown without a retry, and any other error is retried up to three more times.
 */
using System;
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    internal sealed class ExtractingPackageTask : IProgressListener
    {
        private readonly string destExtractionPath;
        private readonly IIstaPackage package;

        private readonly IIstaLauncherServiceCallback callback;
        private readonly Guid taskId;
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly ITricPackagingCore packageManager;
        private readonly string srcPackagePath;
        private readonly FileAccessChecker fileAccessChecker;

        internal ExtractingPackageTask(IIstaLauncherServiceTask serviceTask, string srcPackagePath, string destExtractionPath,
                                       FileAccessChecker fileAccessChecker,
                                       IIstaLauncherServiceCallback callback, CancellationTokenSource cancellationTokenSource)
        {
            taskId = serviceTask.TaskId;
            package = serviceTask.Package;

            this.destExtractionPath = destExtractionPath;
            this.srcPackagePath = srcPackagePath;

            this.fileAccessChecker = fileAccessChecker;

            this.callback = callback;
            this.cancellationTokenSource = cancellationTokenSource;

            // Each task creates its own packaging manager.
            packageManager = new TricPackagingManager();
        }

        public void NotifyAboutProgressChanged(double progress)
        {
            cancellationTokenSource.Token.ThrowIfCancellationRequested();
            
            // A cancel request raised here during Decompress travels through
            // StartDecompressingPackage unchanged and ends in the Canceled state.
            callback.OnProgressChanged(taskId, progress);
        }

        internal void DoTaskAction()
        {
            try
            {
                TricLogger.Info("ExtractingPackageTask.DoTaskAction", "started. TaskID: {0}", taskId);
                callback.OnStateChanged(taskId, InstallationTaskState.InProgress);

                // Each package gets its own folder under destExtractionPath.
                string destinationPath = Path.Combine(destExtractionPath, package.PackageName);

                string packageFileName = Path.Combine(srcPackagePath, package.FileName);
                TricLogger.Info("ExtractingPackageTask.DoTaskAction", "Extracting package '{0}' from '{1}' to '{2}'", package.PackageName, packageFileName, destinationPath);

                // Extraction starts only after the archive can be opened with ReadWrite access and
                // no sharing.
                fileAccessChecker.CheckFileAccess(new FileInfo(packageFileName), FileAccess.ReadWrite, FileShare.None, cancellationTokenSource);
                // Passing 3 allows four attempts in total: the first call plus three recursive
                // retries.
                if (!StartDecompressingPackage(packageFileName, destinationPath, 3))
                {
                    // StartDecompressingPackage returns false only after every attempt failed with
                    // an error other than a format or cancellation error.
                    throw new ExtractingPackageException(package);
                }

                TricLogger.Info("ExtractingPackageTask.DoTaskAction", "Package file '{0}' successfully extracted to '{1}'",  package.PackageName, destinationPath);
                callback.OnStateChanged(taskId, InstallationTaskState.Done);
            }
            catch (OperationCanceledException)
            {
                callback.OnStateChanged(taskId, InstallationTaskState.Canceled);
                throw;
            }
            catch (Exception)
            {
                callback.OnStateChanged(taskId, InstallationTaskState.Failed);
                throw;
            }
        }

        private bool StartDecompressingPackage(string packageFileName, string destinationPath, int retries)
        {
            try
            {
                packageManager.Decompress(packageFileName, destinationPath, this);
                return true;
            }
            catch (FileFormatException fileFormatException)
            {
                // A corrupt archive is not retried.
                TricLogger.Error("EntpackingPackageTask.StartDecompressingPackage", "Could not extract file '{0}' due to exception: '{1}'. File will be deleted", packageFileName, fileFormatException);

                GC.Collect(); // Force Garbage Collection ( http://stackoverflow.com/a/1559374 )
                // After this delete, no copy of the archive remains in srcPackagePath.
                File.Delete(packageFileName);

                // This exception is not a cancellation, so DoTaskAction reports Failed.
                throw new CorruptIstaPackageException(package);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exception)
            {
                TricLogger.Error("EntpackingPackageTask.StartDecompressingPackage", "Could not extract file '{0}' due to exception: '{1}'", packageFileName, exception);
                if (retries > 0)
                {
                    // Retries run without delay and with a count one lower each time: 3 → 2 → 1 →
                    // 0. A failure when the count is 0 returns false.
                    return StartDecompressingPackage(packageFileName, destinationPath, retries - 1);
                }

                return false;
            }
        }
    }
}

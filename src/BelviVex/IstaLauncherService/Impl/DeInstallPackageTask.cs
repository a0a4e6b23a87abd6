/*
 * Deletes a package's localized SQLite database files from the installation's SQLiteDBs folder and
 * reports state changes through the callback. DoTaskAction turns the package's first culture into
 * an upper-case code. GetLocalizedDataBaseFile uses that code to choose the files. Each file must
 * pass FileAccessChecker before it is deleted. Cancellation ends in the Canceled state and any
 * other exception ends in Failed, and both are rethrown. The class also serves as an
 * IProgressListener whose callback checks the token first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    internal sealed class DeInstallPackageTask : IProgressListener
    {
        private readonly string sqliteDataBasePath;
        private readonly IIstaPackage package;

        private readonly IIstaLauncherServiceCallback callback;
        private readonly Guid taskId;
        private readonly CancellationTokenSource cancellationTokenSource;

        private readonly FileAccessChecker fileAccessChecker;

        internal DeInstallPackageTask(IIstaLauncherServiceTask serviceTask, string installationPath, FileAccessChecker fileAccessChecker,
                                      IIstaLauncherServiceCallback callback, CancellationTokenSource cancellationTokenSource)
        {
            taskId = serviceTask.TaskId;
            package = serviceTask.Package;

            sqliteDataBasePath = Path.Combine(installationPath, "SQLiteDBs");

            this.fileAccessChecker = fileAccessChecker;

            this.callback = callback;
            this.cancellationTokenSource = cancellationTokenSource;
        }


        public void NotifyAboutProgressChanged(double progress)
        {
            // Throws OperationCanceledException once cancellation is requested, so whoever reports
            // progress is stopped at the next report.
            cancellationTokenSource.Token.ThrowIfCancellationRequested();

            callback.OnProgressChanged(taskId, progress);
        }

        internal void DoTaskAction()
        {
            try
            {
                TricLogging.TricLogger.Info("UninstallPackageTask.DoTaskAction", "started. TaskID: {0}", taskId);
                callback.OnStateChanged(taskId, InstallationTaskState.InProgress);


                var culture = string.Empty;
                var cultureInfo = package.CultureInfos.FirstOrDefault();
                // A package with no cultures throws OperationCanceledException, so it is reported
                // as Canceled rather than Failed.
                if (cultureInfo == null)
                {
                    throw new OperationCanceledException();
                }

                // Hyphens are removed and the name is upper-cased, e.g. "de-DE" becomes "DEDE" and
                // "en" becomes "EN".
                culture = cultureInfo.Name.Contains("-") ? cultureInfo.Name.Replace("-", string.Empty).ToUpperInvariant() : cultureInfo.Name.ToUpperInvariant();

                foreach (var dataBaseFile in GetLocalizedDataBaseFile(culture))
                {
                    GC.Collect();

                    var deleteFile = Path.Combine(sqliteDataBasePath, dataBaseFile);

                    TricLogging.TricLogger.Info("UninstallPackageTask.DoTaskAction", "Removing Database file '{0}' from '{1}'", deleteFile, sqliteDataBasePath);

                    // Each file must open with ReadWrite access and FileShare.None before
                    // File.Delete runs. The check receives the task's cancellation source.
                    fileAccessChecker.CheckFileAccess(new FileInfo(deleteFile), FileAccess.ReadWrite, FileShare.None, cancellationTokenSource);
                    File.Delete(deleteFile);
                }

                // Done is also reported when no file matched and nothing was deleted.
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

        private IEnumerable<string> GetLocalizedDataBaseFile(string culture)
        {
            // For "DEDE" this gives "*DEDE.sqlite", searched only in the top folder.
            var searchPattern = string.Format("*{0}.sqlite", culture);

            var files = Directory.EnumerateFiles(sqliteDataBasePath, searchPattern, SearchOption.TopDirectoryOnly);
            // If the SQLiteDBs folder is missing, the enumeration throws, and DoTaskAction reports
            // Failed.
            if (files == null || !files.Any())
            {
                TricLogging.TricLogger.Info("UninstallPackageTask.DoTaskAction", "No Database files found with this pattern '{0}'!", searchPattern);

                files = Directory.EnumerateFiles(sqliteDataBasePath, "*.sqlite");
                if (files != null && files.Any())
                {
                    // Fallback for four-letter codes keeps the first two letters, so "DEDE"
                    // becomes "DE" and "DE.sqlite" is searched for. The match is a case-sensitive
                    // substring test on the full path.
                    culture = culture.Length == 4 ? culture.Remove(2, 2) : culture;

                    searchPattern = string.Format("{0}.sqlite", culture);
                    TricLogging.TricLogger.Info("UninstallPackageTask.DoTaskAction", "Research Database files with this pattern '{0}'!", searchPattern);

                    files = files.Where(item => item.Contains(searchPattern));
                }
                else
                {
                    TricLogging.TricLogger.Info("UninstallPackageTask.DoTaskAction", "No Database files found at '{0}'", sqliteDataBasePath);
                }
            }

            // The result is a lazy sequence and is enumerated again by the caller's foreach.
            return files;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    /// <summary>
    /// Diese Klasse ist dafür verantwortlich die Daten in die DNX-Datenbanken
    /// einzupflegen.
    /// </summary>
    internal class DeltaDbUpdateManager : IDisposable
    {
        private readonly IDatabase database;

        /// <summary>
        /// The package's SQLiteDeltaDBs subfolder. Every *.sqlite file found there is treated as a
        /// delta.
        /// </summary>
        private readonly string deltaDataLocation;

        private readonly IProgressListener listener;
        private readonly string originalDataLocation;

        // Store intermediate progress values for the copy operation
        private readonly object progressSyncVariable = new object();
        /// <summary>
        /// The extracted package folder. Working copies of the installed databases are written
        /// here.
        /// </summary>
        private readonly string savedDataLocation;

        // maps the saved backed up files to the original ones, for future replacement
        private readonly Dictionary<string, string> savedDbToOriginDbFiles = new Dictionary<string, string>();

        // In this queue we simply store the values for the update operation
        private readonly ConcurrentQueue<KeyValuePair<Uri, Uri>> savedFilesToUpdate = new ConcurrentQueue<KeyValuePair<Uri, Uri>>();
        private readonly IIstaPackage package;
        private readonly PackageTypeBase[] supportedPackageTypes = new PackageTypeBase[]
        {
            PackageTypeBase.DiagnoseDataDelta,
            PackageTypeBase.DiagnoseLocalizedDataDelta
        }; // we only support operations for the packages having this type

        /// <summary>
        /// Keys are database names with "_Delta" removed; values are the full paths of the delta
        /// files.
        /// </summary>
        private readonly Dictionary<string, string> deltaFilenames;

        private bool disposed;
        /// <summary>
        /// The last reported progress. FileCopyProgressListener reads it as its starting point.
        /// </summary>
        private double progress;

        /**********************************************************
         * CONSTRUCTOR
         **********************************************************/

        public DeltaDbUpdateManager(string istaPackagePath, string installLocationPath, IIstaPackage package, IProgressListener listener, IDatabase database)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            if (!supportedPackageTypes.Contains(package.Type.Value))
            {
                string msg = string.Format(
                    CultureInfo.InvariantCulture,
                    "Package type '{0}' is not supported. Supported types: {1}",
                    package.Type.Value, String.Join(", ", supportedPackageTypes));
                TricLogger.Error("DeltaDbUpdateManager.DeltaDbUpdateManager", msg);
                throw new InvalidOperationException(msg);
            }

            this.package = package;

            savedDataLocation = Path.Combine(istaPackagePath, package.PackageName);
            deltaDataLocation = Path.Combine(savedDataLocation, "ISTA", "SQLiteDeltaDBs");
            originalDataLocation = Path.Combine(installLocationPath, "SQLiteDBs");

            this.listener = listener;

            this.database = database;

            // The folder is read here, so a missing delta folder makes construction fail with
            // DirectoryNotFoundException.
            this.deltaFilenames = RetrieveDeltaDatabaseFilenames(this.deltaDataLocation);
        }

        /// <summary>
        /// Simply frees resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Check which files we need to retrieve and rename
        /// After the update runs successfully, we restore the original environment
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="FileNotFoundException"></exception>
        public void DoDiagnoseDataDeltaUpdate()
        {
            // This file is optional. It is passed to every update, as null when it is absent.
            var diagDocDbDeltaFilePath = Path.Combine(deltaDataLocation, "DiagDocDb_Delta.sqlite");

            // As we already know which packages we actually want to replace later on
            // We simply can divide the remaining progress range by the number of packages 
            // we actually have only to replace. This is - between the 50% and 90% of the
            // overall progress range, but depends on the number of packages we need to update
            // in the DB.
            var consumeProgress = 0.4 / deltaFilenames.Count;

            // the last 10% of the progress range are spread over the replacement of the original files
            var removeProgress = 0.1 / deltaFilenames.Count;

            // Progress layout: 0–0.5 for the backup copies, 0.5–0.9 for the updates, 0.9–1.0 for
            // writing back. With 4 delta files each update adds 0.1 and each write-back 0.025.
            OnProgressChanged(0);

            try
            {
                // Each copy is recorded before it is written. Rollback therefore covers every copy
                // started before a failure.
                SaveOriginalDatabases(progress, 0.5, deltaFilenames);

                double consumedProgress = 0.5;

                OnProgressChanged(consumedProgress);

                Uri uri = File.Exists(diagDocDbDeltaFilePath) ? new Uri(diagDocDbDeltaFilePath) : null;

                while (!savedFilesToUpdate.IsEmpty)
                {
                    KeyValuePair<Uri, Uri> uris;
                    if (savedFilesToUpdate.TryDequeue(out uris))
                    {
                        TricLogger.Info("DeltaDbUpdateManager.DoDiagnoseDataDeltaUpdate()", "Updating database {0} ....", uris.Key);
                        // The saved copy (Key) is updated with the delta (Value). The installed
                        // original is untouched until the write-back loop below.
                        database.UpdateDatabase(uris.Key, uris.Value, uri);
                        TricLogger.Info("DeltaDbUpdateManager.DoDiagnoseDataDeltaUpdate()", "...ready!", uris.Key);

                        consumedProgress += consumeProgress;
                        OnProgressChanged(consumedProgress);
                    }
                }

                double consumedReplacementProgress = 0.9;
                OnProgressChanged(consumedReplacementProgress);

                // Copy-and-delete moves each updated copy over its installed original, overwriting
                // it.
                foreach (string backupFilename in savedDbToOriginDbFiles.Keys)
                {
                    GC.Collect();

                    // best effort principle, should work but if it doesn't it is too late, 
                    // just attempt it a couple of times 
                    bool fileMoved = false;

                    // Up to three attempts, waiting 1 s, 2 s and 3 s before each. If all fail, no
                    // error is raised, the original stays, and progress still advances.
                    int retries = 1;
                    while (retries < 4 && !fileMoved)
                    {
                        GC.Collect();
                        try
                        {
                            Thread.Sleep(retries * 1000);

                            if (File.Exists(backupFilename))
                            {
                                File.Copy(backupFilename, savedDbToOriginDbFiles[backupFilename], true);
                                File.Delete(backupFilename);
                                fileMoved = true;
                            }
                            else
                            {
                                retries++;
                            }
                        }
                        catch (IOException ex)
                        {
                            TricLogger.WarningException("DeltaDbUpdateManager.DoDiagnoseDataDeltaUpdate()", ex);
                            retries++;
                        }
                    }

                    consumedReplacementProgress += removeProgress;
                    OnProgressChanged(consumedReplacementProgress);

                    TricLogger.Info("DeltaDbUpdateManager.DoDiagnoseDataDeltaUpdate()",
                                    "Replace {0} with {1}.", backupFilename, savedDbToOriginDbFiles[backupFilename]);
                }

                OnProgressChanged(1);
            }
            catch (ArgumentException ex)
            {
                TricLogger.ErrorException("DeltaDbUpdateManager.DoDeltaDataUpdate()", ex);
                // Only the saved copies are deleted. Originals overwritten earlier in the
                // write-back loop are not restored.
                RollbackDeltaUpdate(savedDbToOriginDbFiles.Keys);
                // The caught exception is only logged. The thrown one carries just the version and
                // package name.
                throw new DeltaDbUpdateArgumentException(
                    string.Format(CultureInfo.InvariantCulture, "{0} , {1}", package.Version, package.PackageName));
            }
            catch (FileNotFoundException ex)
            {
                TricLogger.ErrorException("DeltaDbUpdateManager.DoDeltaDataUpdate()", ex);
                RollbackDeltaUpdate(savedDbToOriginDbFiles.Keys);
                throw new MissingFileException(
                    string.Format(CultureInfo.InvariantCulture, "{0}, from Package {1}", ex.FileName,
                                  package.PackageName));
            }
            catch (Exception ex)
            {
                TricLogger.ErrorException("DeltaDbUpdateManager.DoDeltaDataUpdate()", ex);
                RollbackDeltaUpdate(savedDbToOriginDbFiles.Keys);
                throw new DeltaDbUpdateFailedException(package.PackageName);
            }
            finally
            {
                // This runs after any catch block. A later call then starts with no recorded
                // copies and an empty queue.
                savedDbToOriginDbFiles.Clear();

                while (!savedFilesToUpdate.IsEmpty)
                {
                    KeyValuePair<Uri, Uri> uri;
                    savedFilesToUpdate.TryDequeue(out uri);
                }
            }
        }

        private void Dispose(bool disposing)
        {
            // There are no resources to release; only the flag is set.
            if (!disposed)
            {
                disposed = true;
            }
        }

        /// <summary>
        /// The lock covers only the field write. The listener is called outside it, and any
        /// exception it throws reaches the caller.
        /// </summary>
        private void OnProgressChanged(double progress)
        {
            lock (progressSyncVariable)
            {
                this.progress = progress;
            }

            if (listener != null)
            {
                listener.NotifyAboutProgressChanged(this.progress);
            }
        }

        /// <summary>
        /// In any case we create a new one, as we ensure no previous files exist already.
        /// We simply parse all DNX-Databases that are located in the delta folder
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> RetrieveDeltaDatabaseFilenames(string deltaFileLocation)
        {
            var filenames = new Dictionary<string, string>();

            // we can handle databases with "_Delta" after the initial database filename
            foreach (string deltaFilename in Directory.GetFiles(deltaFileLocation, "*.sqlite"))
            {
                string basename = Path.GetFileName(deltaFilename);
                if (!string.IsNullOrEmpty(basename))
                {
                    // here we simply remove the "_Delta" so that we reformat the name for further operations
                    // like the save operation and the batch update for the original data
                    basename = basename.Replace("_Delta", string.Empty);

                    filenames.Add(basename, deltaFilename);
                    TricLogger.Debug("DeltaDbUpdateManager.RetrieveDeltaDatabaseFilenames", "added. Key: '{0}' - Filename: '{1}'", basename, deltaFilename);
                }
            }

            return filenames;
        }

        /// <summary>
        /// A file that cannot be deleted is logged and skipped, so the other copies are still
        /// removed. The collection beforehand frees handles held by unreachable objects.
        /// </summary>
        private void RollbackDeltaUpdate(IEnumerable<string> filesToKill)
        {
            TricLogger.Debug("DeltaDbUpdateManager.RollbackDeltaUpdate()", "called.");

            GC.Collect();

            foreach (string fileToKill in filesToKill)
            {
                try
                {
                    File.Delete(fileToKill);
                }
                catch (Exception exception)
                {
                    TricLogger.ErrorException("DeltaDbUpdateManager.RollbackDeltaUpdate()", exception);
                }
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing destination. On any failure the partial
        /// destination is deleted and the exception rethrown. On success the final notify reports
        /// 1, the end of the listener's range.
        /// </summary>
        private static void CopyFile(string fileName, string destinationPath, IProgressListener listener)
        {
            StreamWrapper streamWrapper = new StreamWrapper();

            try
            {
                using (FileStream source = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (FileStream destination = new FileStream(destinationPath, FileMode.Create))
                    {
                        streamWrapper.CopyStream(source, destination, listener);
                    }
                }

                if (listener != null)
                {
                    listener.NotifyAboutProgressChanged(1);
                }
            }
            catch (Exception ex)
            {
                TricLogger.Error("DeltaDbUpdateManager.StartCopyFile", "Could not copy file from '{0}' to '{1}' due to exception: {2}", fileName, destinationPath, ex);

                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                throw;
            }
        }

        /// <summary>
        /// Save the original database and computes the corresponding Uri s that must be updated
        /// into the dictionary
        /// </summary>
        /// <param name="startProgress">Updates the consumed progress</param>
        /// <param name="progressRange">Calculates the progress range to distribute the progress uniformly</param>
        /// <param name="deltaFilenames">The delta database files found in the package's delta folder</param>
        /// <exception cref="FileNotFoundException">File not found</exception>
        /// <exception cref="ArgumentException">Path is not valid</exception>
        private void SaveOriginalDatabases(double startProgress, double progressRange,
                                           Dictionary<string, string> deltaFilenames)
        {
            // copy operation, normally fast since it is a file operation
            double removeProgress = progressRange / deltaFilenames.Count;

            // startProgress is 0 when called from DoDiagnoseDataDeltaUpdate. The copies fill [0,
            // progressRange].
            double consumedProgress = startProgress;

            foreach (string dbTargetFilename in deltaFilenames.Keys)
            {
                // we create copies here, as we cannot update the original files directly;
                // the copy is placed in the package's folder
                string saveFile = Path.Combine(savedDataLocation, dbTargetFilename);

                // In this path the original sqlite datafiles are located in the installation directory
                string origFile = Path.Combine(originalDataLocation, dbTargetFilename);

                // we need to store to which destination the data needs to be moved               
                savedDbToOriginDbFiles.Add(saveFile, origFile);

                // we copy the original database to the saved location
                TricLogger.Info("DeltaDbUpdateManager.SaveOriginalDatabases()", "Copying ....");

                // A new listener per file takes the current progress as its start. With 4 files
                // and a range of 0.5, the second file at 50 % reports 0.125 + 0.5 × 0.125 =
                // 0.1875.
                IProgressListener fileCopyProgressListener = new FileCopyProgressListener(this, removeProgress);
                CopyFile(origFile, saveFile, fileCopyProgressListener);

                TricLogger.Info("DeltaDbUpdateManager.SaveOriginalDatabases()", "Copied from {0} to {1}", origFile, saveFile);

                consumedProgress += removeProgress;
                OnProgressChanged(consumedProgress);

                // we store the arguments for the following update operation
                Uri saveFileUri = new Uri(saveFile);
                Uri deltaFileUri = new Uri(deltaFilenames[dbTargetFilename]);
                // The entry is queued only after a successful copy, so only copied databases are
                // updated.
                savedFilesToUpdate.Enqueue(new KeyValuePair<Uri, Uri>(saveFileUri, deltaFileUri));
            }
        }

        // Each sub task takes an interval of the complete progress
        // The normal progress[0...1] needs thus to be scaled to fit into into its allocated interval
        private sealed class FileCopyProgressListener : IProgressListener
        {
            private readonly DeltaDbUpdateManager dbUpdateManager;
            private readonly double progressRange;
            private readonly double startProgress;

            public FileCopyProgressListener(DeltaDbUpdateManager dbUpdateManager, double progressRange)
            {
                this.dbUpdateManager = dbUpdateManager;
                this.progressRange = progressRange;
                // The start is fixed at construction, so the listener must be created right before
                // its copy begins.
                startProgress = dbUpdateManager.progress;
            }

            public void NotifyAboutProgressChanged(double progress)
            {
                double newProgress = startProgress + (progress * progressRange);
                dbUpdateManager.OnProgressChanged(newProgress);
            }
        }
    }
}

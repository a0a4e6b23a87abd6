/*
 * Creates and deletes an empty marker file named ISTAInstall.lock in a launcher temp folder under
 * the directory named by the ISPIDATA environment variable. Both public methods resolve the path
 * through GetIstaLockFile and do nothing when it returns null. They catch and log any exception
 * rather than letting it reach the caller. The class holds no state, so the file on disk is the
 * only thing shared between a write and a later remove.
 */
using IXVIVAN.BelviVex.TricLogging;
using System;
using System.IO;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    public static class IstaLock
    {
        #region Methods
        public static void RemoveIstaLockFile()
        {
            string istaLockFile = null;

            try
            {
                istaLockFile = GetIstaLockFile();

                // Deletes only when a path was resolved and the file is present, so removing twice
                // is a quiet no-op.
                if (string.IsNullOrEmpty(istaLockFile) == false && File.Exists(istaLockFile))
                {
                    File.Delete(istaLockFile);
                    TricLogger.Info(nameof(IstaLock) + "." + nameof(RemoveIstaLockFile), "ISTA lock file removed: '{0}'", istaLockFile);
                }

            }
            catch (Exception ex)
            {
                TricLogger.ErrorException(nameof(IstaLock) + "." + nameof(RemoveIstaLockFile), ex);
            }
        }

        public static void WriteIstaLockFile()
        {
            string istaLockFile = null;

            try
            {
                istaLockFile = GetIstaLockFile();

                if (string.IsNullOrEmpty(istaLockFile) == false)
                {
                    // File.WriteAllText creates the file or truncates an existing one, so repeated
                    // writes leave the same empty file.
                    File.WriteAllText(istaLockFile, string.Empty);
                    TricLogger.Info(nameof(IstaLock) + "." + nameof(WriteIstaLockFile), "ISTA lock file created: '{0}'", istaLockFile);
                }
            }
            catch (Exception ex)
            {
                TricLogger.ErrorException(nameof(IstaLock) + "." + nameof(WriteIstaLockFile), ex);
            }
        }

        /// <summary>
        /// Returns null when ISPIDATA is unset or empty, or when the temp folder does not exist.
        /// The folder is never created here, so both public methods are no-ops until something else
        /// creates it.
        /// </summary>
        private static string GetIstaLockFile()
        {
            string istaLockFile = null;

            string ispiData = Environment.GetEnvironmentVariable("ISPIDATA");
            string ispiTempFolder = string.IsNullOrEmpty(ispiData) ? null : Path.Combine(ispiData, "IXVIVAN\\ISPI\\temp\\ISTALauncher");
            if (string.IsNullOrEmpty(ispiTempFolder) == false)
            {
                if (Directory.Exists(ispiTempFolder))
                {
                    istaLockFile = Path.Combine(ispiTempFolder, "ISTAInstall.lock");
                }
            }

            return istaLockFile;
        }
        #endregion
    }
}

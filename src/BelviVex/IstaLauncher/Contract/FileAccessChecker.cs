/*
 * Tests whether a file can be opened with a given access and share mode. If it can't, the checker
 * keeps asking a callback whether to retry. A negative answer, or no callback at all, cancels the
 * caller's token source and throws OperationCanceledException. Prompting is serialized by a lock,
 * so callers sharing one checker wait in turn. Once one of them has aborted, later callers using
 * the same token source throw as soon as they get the lock.
 */
using System;
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    public class FileAccessChecker
    {
        /// <summary>
        /// Receives the file's full path. Returning true means "try again" and false means abort.
        /// </summary>
        private readonly Func<string, bool>  noAccessCallback;
        private readonly object threadLock = new object();

        public FileAccessChecker(Func<string, bool> noAccessCallback)
        {
            this.noAccessCallback = noAccessCallback;
        }

        public void CheckFileAccess(FileInfo file, FileAccess fileAccess, FileShare fileShare, CancellationTokenSource cancellationTokenSource)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (cancellationTokenSource == null) throw new ArgumentNullException("cancellationTokenSource");

            // Fast path without the lock: an accessible file never triggers a prompt.
            if (IsFileAccessible(file, fileAccess, fileShare))
            {
                return;
            }

            lock (this.threadLock)
            {
                // Covers a cancellation made by another caller while this one waited for the lock.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                while (true)
                {
                    TricLogger.Warning("FileAccessChecker.CheckFileAccess", "File '{0}' is not accessible (FileAccess: {1}, FileShare: {2}). Await user decision ...", new object[] { file.FullName, fileAccess, fileShare });
                    if (noAccessCallback != null && noAccessCallback(file.FullName))
                    {
                        TricLogger.Debug("FileAccessChecker.CheckFileAccess", "File '{0}' is not accessible. User decided to continue ...", new object[] { file.FullName });

                        // The file is tested again after a "continue" answer. If it is still
                        // blocked, the loop prompts again, with no limit on attempts.
                        if (!IsFileAccessible(file, fileAccess, fileShare))
                        {
                            continue;
                        }
                        break;
                    }

                    TricLogger.Info("FileAccessChecker.CheckFileAccess", "User decided to abort.");
                    cancellationTokenSource.Cancel();
                    // Cancel followed by the throw is the only exit from the loop other than the
                    // break above.
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();
                }
            }
        }

        private static bool IsFileAccessible(FileInfo file, FileAccess fileAccess, FileShare fileShare)
        {
            try
            {
                // FileMode.Open needs the file to exist. Only IOException, which includes
                // file-not-found and sharing violations, counts as inaccessible; other exceptions
                // from Open pass to the caller.
                using (file.Open(FileMode.Open, fileAccess, fileShare))
                {
                    return true;
                }
            }
            catch (IOException ex)
            {
                TricLogger.WarningException("FileAccessChecker.IsFileAccessible", ex);
            }

            return false;
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	/// <summary>
	/// Manages the download process for a package file.
	/// </summary>
	internal class PackageDownloadManager
	{
		/// <summary>
		/// The file the copy stream is working on.
		/// </summary>
		private readonly string destinationFileName;

		/// <summary>
		/// The file copy stream.
		/// </summary>
		private readonly ICopyFileStream fileCopyStream;

		/// <summary>
		/// The file the copy stream is working on.
		/// </summary>
		private readonly string sourceFileName;

		/// <summary>
		/// Initializes a new instance of the <see cref="PackageDownloadManager" /> class.
		/// </summary>
		/// <param name="sourceFileName">Name of the source file.</param>
		/// <param name="destinationFileName">Name of the destination file.</param>
		internal PackageDownloadManager(string sourceFileName, string destinationFileName)
		{
			this.sourceFileName = sourceFileName;
			this.destinationFileName = destinationFileName;
			fileCopyStream = new StreamWrapper();
		}

		/// <summary>
		/// Checks the package file and re-downloads it from network path if needed.
		/// </summary>
		/// <param name="package">The package.</param>
		/// <returns><c>true</c> when the package file and checksum are correct, otherwise <c>false</c>.</returns>
		public bool CheckPackageFileOrReDownload(IIstaPackage package, IProgressListener listener, int retries)
		{
			try
			{
				var fileOk = CheckFileIntegrity(this.destinationFileName, package.Checksum);

				if (!fileOk && retries > 0)
				{
					// A failed checksum has just deleted the file, so this re-copies it with up to
					// two extra copy attempts before the integrity check runs again.
					StartDownload(package, listener, 2);
					// Each recursion lowers retries by one, so with retries 2 the file is checked
					// at most three times and copied at most twice.
					fileOk = this.CheckPackageFileOrReDownload(package, listener, retries - 1);
				}

				return fileOk;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Copies only when the destination file is missing; an existing file is kept as it is and
		/// is left to the checksum check to judge.
		/// </summary>
		public void StartDownload(IIstaPackage package, IProgressListener listener, int retries)
		{
			// start copy
			if (!File.Exists(this.destinationFileName))
			{
				// we do not actually need the stream, so we do not return it to the caller
				if (StartCopyFile(this.sourceFileName, this.destinationFileName, listener) == null)
				{
					var errorMessage = string.Format(CultureInfo.InvariantCulture, "The file '{0}' could not be downloaded to {1}", sourceFileName, destinationFileName);
					TricLogger.Warning(nameof(PackageDownloadManager) + "." + nameof(StartDownload), errorMessage);
					if (retries > 0)
					{
						// Each retry lowers the count by one, so retries 2 gives at most three
						// copy attempts before the exception is thrown.
						this.StartDownload(package, listener, retries - 1);
						return;
					}
					// Thrown only after every copy attempt has returned null.
					throw new DownloadPackageException(package);
				}
			}
			else
			{
				TricLogger.Info(nameof(PackageDownloadManager) + "." + nameof(StartDownload), "The file '{0}' already exists on the local device no need to download", destinationFileName);
			}
		}

		/// <summary>
		/// Checks the file integrity.
		/// </summary>
		/// <param name="fileToCheck">The file to check.</param>
		/// <param name="checksum">The checksum.</param>
		/// <returns><c>true</c> on success otherwise <c>false</c>.</returns>
		private bool CheckFileIntegrity(string fileToCheck, string checksum)
		{
			TricLogger.Info(nameof(PackageDownloadManager) + "." + nameof(CheckFileIntegrity), "checking checksum for file {0}", fileToCheck);

			// The checker is disposed before the delete below, so the file is not held open when
			// it is removed.
			using (var md5Check = new Md5Checker())
			{
				if (md5Check.IsMd5Fine(fileToCheck, checksum))
				{
					TricLogger.Info(nameof(PackageDownloadManager) + "." + nameof(CheckFileIntegrity), "checksum for file {0} is OK", fileToCheck);
					return true;
				}
			}

			var errorMessage = string.Format(CultureInfo.InvariantCulture, "The file '{0}' has an invalid checksum! File will be deleted and downloaded again", fileToCheck);
			TricLogger.Warning(nameof(PackageDownloadManager) + "." + nameof(CheckFileIntegrity), errorMessage);
			// if the package is not ok we want to remove the package cause we may this only integer wrong and this will prevent any download
			try
			{
				// The corrupt file must go, because StartDownload skips any destination that
				// already exists and would never replace it.
				File.Delete(fileToCheck);
			}
			catch (Exception exception)
			{
				TricLogger.Warning(
					nameof(PackageDownloadManager) + "." + nameof(CheckFileIntegrity), "An error occurred trying to delete the file {0}. /n Exception: {1}", fileToCheck, exception.Message);
				// Rethrown so the caller cannot go on with a file that failed its checksum and
				// could not be removed.
				throw;
			}
			return false;
		}

		/// <summary>
		/// Does the actual file download.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="destinationPath">The destination path.</param>
		/// <param name="listener"></param>
		/// <returns>The written file stream, or <c>null</c> if the copy failed.</returns>
		private FileStream StartCopyFile(string fileName, string destinationPath, IProgressListener listener)
		{
			TricLogger.Info(nameof(PackageDownloadManager) + "." + nameof(StartCopyFile), "Start downloading file from {0} to {1} ", fileName, destinationPath);

			FileStream fileStream = null;

			try
			{
				// FileShare.Read lets other readers keep using the source file on the share during
				// the copy.
				using (var inputStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var outputStream = new FileStream(destinationPath, FileMode.Create))
				{
					fileCopyStream.CopyStream(inputStream, outputStream, listener);
					// The stream is already disposed when the method returns; a non-null result
					// only signals that the copy succeeded.
					fileStream = outputStream;
				}

				// when the copy is finished we want to make sure that the listener is called even a small file is smaller than the defined copy buffer and the event was not fired
				listener?.NotifyAboutProgressChanged(1d);
			}
			catch (Exception e)
			{
				// Any failed or aborted copy process? Remove the file containing now corrupt data!
				TricLogger.Error(nameof(PackageDownloadManager) + "." + nameof(StartCopyFile), "Could not copy file from {0} to {1} due to Exception: {2}", fileName, destinationPath, e);
				// FileMode.Create may already have made a partial file; removing it keeps a later
				// StartDownload from skipping the download.
				if (File.Exists(destinationPath))
				{
					File.Delete(destinationPath);
				}
			}
			// Null means the copy failed and any partial file was deleted.
			return fileStream;
		}
	}
}

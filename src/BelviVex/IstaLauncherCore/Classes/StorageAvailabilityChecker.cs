using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	/// <summary>
	/// Checks the available storage.
	/// </summary>
	internal class StorageAvailabilityChecker
	{
		/// <summary>
		/// Checks the storage space for download on the given storage.
		/// </summary>
		/// <param name="packages">The packages.</param>
		/// <param name="driveName">Name of the drive with path.</param>
		public void CheckSpaceForDownload(IEnumerable<IIstaPackage> packages, string driveName, string driveNameInstall)
		{
			var driveToDownload = new DriveInfo(Path.GetPathRoot(driveName));
			var driveInstall = new DriveInfo(Path.GetPathRoot(driveNameInstall));

			// present the needed memory for the download in decompressed state as a worst case calculation
			var requiredPackageSize = packages.Sum(iistaPackage => iistaPackage.TargetSize) * 2;
            var requiredInstallSize = packages.Sum(iistaPackage => iistaPackage.TargetSize);

            // Drive names are compared without case, so c:\ and C:\ count as the same drive and
            // only the download drive is checked.
            if (!driveInstall.Name.Equals(driveToDownload.Name, System.StringComparison.OrdinalIgnoreCase))
			{
				CheckSpace(requiredPackageSize, Path.GetPathRoot(driveName), requiredInstallSize, driveInstall.Name);
			}
			else
			{
				// A required install size of 0 with no install drive leaves the available install
				// space at 0, so that part of the check always passes.
				CheckSpace(requiredPackageSize, Path.GetPathRoot(driveName), 0);
			}
		}

		/// <summary>
		/// Checks the storage space for installation on the given storage.
		/// </summary>
		/// <param name="packages">The packages.</param>
		/// <param name="driveName">Name of the drive.</param>
		public void CheckSpaceForInstallation(IEnumerable<IIstaPackage> packages, string driveName)
		{
			// for extraction the space needed is just the reported target size
			var requiredPackageSize = packages.Sum(iistaPackage => iistaPackage.TargetSize);
			CheckSpace(requiredPackageSize, Path.GetPathRoot(driveName),0);
		}

		/// <summary>
		/// Checks the storage space on the given storage.
		/// </summary>
		/// <param name="requiredFreeSpace">The required space in bytes.</param>
		/// <exception cref="NotEnoughDiscSpaceException">thrown when there is not enough space available</exception>
		/// <param name="driveName"></param>
		private static void CheckSpace(long requiredFreeSpace, string driveName, long requiredSpaceforInstall, string driveNameInstall = null)
		{
			TricLogger.Info(nameof(StorageAvailabilityChecker) + "." + nameof(CheckSpace), "Checking for available space on drive '{0}'...", driveName);

			var driveInfo = new DriveInfo(driveName);

			var availableSpace = driveInfo.AvailableFreeSpace;
			long availableSpaceInstall = 0;
			if (!string.IsNullOrEmpty(driveNameInstall))
			{
				availableSpaceInstall = new DriveInfo(driveNameInstall).AvailableFreeSpace;
			}

			// One failure on either drive throws; a shortfall that is zero or negative in the
			// exception belongs to the drive that had enough space.
			if (availableSpace < requiredFreeSpace || availableSpaceInstall < requiredSpaceforInstall)
			{
				TricLogger.Error(
					nameof(StorageAvailabilityChecker) + "." + nameof(CheckSpace), "Not enough space on drive '{0}'! Available (Bytes): {1:0,0} - Required (Bytes): {2:0,0} - Still needed (Bytes): {3:0,0}",
					driveName, availableSpace, requiredFreeSpace, requiredFreeSpace - availableSpace);
				throw new NotEnoughDiscSpaceException(requiredFreeSpace - availableSpace, driveName, requiredSpaceforInstall - availableSpaceInstall, driveNameInstall);
			}
			TricLogger.Info(nameof(StorageAvailabilityChecker) + "." + nameof(CheckSpace), "Available (Bytes): {0:0,0} - Required (Bytes): {1:0,0}", availableSpace, requiredFreeSpace);
        }
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	/// <summary>
	/// This class allows to check
	/// - periodically for updates,
	/// - to get a package for ISTA Launcher software installation and
	/// - to get a package for ISTA software installation.
	/// </summary>
	internal class UpdateChecker : IDisposable
	{
		private readonly IOnlineUpdateMeltaNexService meltaNexService;
		private readonly PackageAvailabilityChecker packageAvailabilityChecker;
		private readonly IIstaRegistry istaRegistry;

		/// <summary>
		/// Flag is used for cyclic update checker thread
		/// </summary>
		private bool isCyclicUpdateCheckActive;

		/// <summary>
		/// Lock object to ensure thread safety.
		/// </summary>
		private readonly object threadLock = new object();

		/// <summary>
		/// Update checker thread task
		/// </summary>
		private Task updateCheckerTask;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="meltaNexService">Service to be used for online update.</param>
		/// <param name="istaRegistry">Interface providing registry access</param>
		public UpdateChecker(IOnlineUpdateMeltaNexService meltaNexService, IIstaRegistry istaRegistry)
		{
			if (meltaNexService == null)
			{
				// istaRegistry below throws ArgumentException, not ArgumentNullException, so
				// callers catching only the latter will miss it.
				throw new ArgumentNullException("meltaNexService");
			}
			if (istaRegistry == null)
			{
				throw new ArgumentException("istaRegistry");
			}

			this.meltaNexService = meltaNexService;
			this.istaRegistry = istaRegistry;
			packageAvailabilityChecker = new PackageAvailabilityChecker(this.meltaNexService, this.istaRegistry);
		}

		/// <summary>
		/// Event indicating that the update check time was reached.
		/// </summary>
		public event EventHandler<EventArgs> UpdateCheckTimeReached;

		/// <summary>
		/// Gets the package availability checker.
		/// </summary>
		/// <value>
		/// The package availability checker.
		/// </value>
		public PackageAvailabilityChecker PackageAvailabilityChecker
		{
			get { return packageAvailabilityChecker; }
		}

		/// <summary>
		/// Activate the cyclic update check.
		/// </summary>
		public void ActivateCyclicUpdateCheck()
		{
			lock (this.threadLock)
			{
				if (!this.isCyclicUpdateCheckActive)
				{
					this.isCyclicUpdateCheckActive = true;
					// The flag is set under the lock before the task starts, so the loop sees it
					// as true from its first pass.
					updateCheckerTask = Task.Factory.StartNew(CyclicUpdateCheck);
				}
			}
		}

		/// <summary>
		/// Deactivate the cyclic update check.
		/// </summary>
		public void DeactivateCyclicUpdateCheck()
		{
			lock (this.threadLock)
			{
				if (this.isCyclicUpdateCheckActive )
				{
					this.isCyclicUpdateCheckActive = false;
					// Waits inside the lock for the loop to end; this can take up to a second, one
					// sleep interval, and longer if an event handler is running.
					updateCheckerTask.Wait();
				}
			}
		}

		/// <summary>
		/// Called when disposing the object.
		/// Deactivates the update checking thread.
		/// </summary>
		public void Dispose()
		{
			this.DeactivateCyclicUpdateCheck();
		}

		/// <summary>
		/// Gets the available ISTA Launcher software.
		/// </summary>
		/// <param name="currentIstaLauncherVersion">The currently installed version of the ISTA launcher software.</param>
		/// <returns>An meltaNex package (containing file name) if there is a better ISTA Launcher software available, otherwise null.</returns>
		public IILeanPackage GetAvailableIstaLauncherSoftware(Version currentIstaLauncherVersion)
		{
			var meltaNexPackageList = this.meltaNexService.GetPackageListFromMeltaNex();

			// typically there is just one ISTA Launcher package, but multiple can occur (e.g. for different user scenarios)
			// the one with the highest version is taken
			var filteredIListLauncherPackages = meltaNexPackageList == null ? null : from package in meltaNexPackageList where package.Name.StartsWith("IXVIVAN_ISPI_ISTA-LAUNCHER", StringComparison.InvariantCultureIgnoreCase) select package;

			if ((filteredIListLauncherPackages == null) || (!filteredIListLauncherPackages.Any()))
			{
				TricLogger.Warning(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaLauncherSoftware), "There is no ISTA Launcher package in the meltaNex package list!");
				return null;
			}

			// new Version throws on a version string it cannot parse, so one malformed package
			// fails the whole lookup.
			var availableIstaLauncherPackage = filteredIListLauncherPackages.OrderByDescending(iileanPackage => new Version(iileanPackage.Version)).First();
			var availableIstaLauncherVersion = new Version(availableIstaLauncherPackage.Version);

			// check downloaded software if newer than installed one
			if (availableIstaLauncherVersion.CompareTo(currentIstaLauncherVersion) <= 0)
			{
				TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaLauncherSoftware), "Found ISTA Launcher package (Ver: {0}) is not newer than the installed one (Ver: {1})!", availableIstaLauncherVersion,
					currentIstaLauncherVersion);
				return null;
			}

			// A package listed by the service is offered only if its file can actually be found on
			// the shared storage.
			if (IsMeltaNexPackageOnSharedStorage(availableIstaLauncherPackage))
			{
				return availableIstaLauncherPackage;
			}
			TricLogger.Warning(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaLauncherSoftware),
				"ISTA Launcher file ('{0}') is not found on shared storage '{1}'!", availableIstaLauncherPackage.FileName, meltaNexService.GetMeltaNexSharedStoragePath());
			return null;
		}

		/// <summary>
		/// Gets the package for ISTA software installation.
		/// </summary>
		/// <param name="currentSoftwareInfo">The currently installed ISTA software information.</param>
		/// <param name="istaLauncherService">The ISTA Launcher service client.</param>
		/// <returns>The found package information.</returns>
		public IIstaSoftware GetAvailableIstaSoftware(IIstaSoftwareInfo currentSoftwareInfo, IIstaLauncherServiceClient istaLauncherService, IIstaVersion desiredVersion = null)
		{
			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaSoftware), "called. Current software: {0}", currentSoftwareInfo);

			var availableIstaSoftware = this.packageAvailabilityChecker.GetInstallableSoftware(currentSoftwareInfo, istaLauncherService, desiredVersion);

			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaSoftware), "Installable ISTA software: {0}", availableIstaSoftware != null ? availableIstaSoftware.Info : null);

			return availableIstaSoftware;
		}

		public IEnumerable<IIstaVersion> GetAvailableIstaSoftwareList(IIstaSoftwareInfo currentSoftwareInfo, IIstaLauncherServiceClient istaLauncherService)
		{
			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaSoftwareList), "called. Current software: {0}", currentSoftwareInfo);

			var availableIstaSoftware = this.packageAvailabilityChecker.GetInstallableSoftwareList(currentSoftwareInfo, istaLauncherService);

			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetAvailableIstaSoftwareList), "Installable ISTA software: {0} version(s) found", availableIstaSoftware != null ? availableIstaSoftware.Count() : 0);

			return availableIstaSoftware;
		}

		/// <summary>
		/// Gets the package for ISTA software deinstallation.
		/// </summary>
		/// <param name="currentSoftwareInfo">The currently installed ISTA software information.</param>
		/// <returns>The found package information.</returns>
		public IIstaPackage GetUninstallPackage(IIstaSoftwareInfo currentSoftwareInfo)
		{
			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetUninstallPackage), "called. Current software: {0}", currentSoftwareInfo);

			var dataPackageToUninstall = this.packageAvailabilityChecker.GetIstalledPackage(currentSoftwareInfo);

			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(GetUninstallPackage), "ISTA package: {0}", 
				dataPackageToUninstall != null ? dataPackageToUninstall.PackageName : null);

			return dataPackageToUninstall;
		}

		/// <summary>
		/// Gets the time for the next update check.
		/// </summary>
		/// <param name="updateCheckTimes">The daily update check times. Must not be null.</param>
		/// <param name="referenceDateTime">The current date and time.</param>
		/// <returns>The date and time of the next update check.</returns>
		internal DateTime GetTimeForNextUpdateCheck(IEnumerable<TimeSpan> updateCheckTimes, DateTime referenceDateTime)
		{
			if ((updateCheckTimes != null) && (updateCheckTimes.Any()))
			{
				IList<DateTime> updateTimes = new List<DateTime>();

				foreach (var updateTimeSpan in updateCheckTimes)
				{
					// The date part of the reference time is used only to anchor each time of day.
					var todayDate = new DateTime(referenceDateTime.Year, referenceDateTime.Month, referenceDateTime.Day);

					var updateTime = todayDate.Add(updateTimeSpan);

					var timeSpanDiff = updateTimeSpan - referenceDateTime.TimeOfDay;

					// A time earlier than the reference moves to tomorrow. Worked example: at
					// 16:00, times 10:20 and 15:40 become tomorrow 10:20 and 15:40, and the
					// earlier one is returned.
					if (timeSpanDiff.CompareTo(TimeSpan.Zero) < 0)
					{
						updateTime = updateTime.AddDays(1);
					}
					updateTimes.Add(updateTime);
				}

				return updateTimes.Min();
			}
			TricLogger.Warning(
				nameof(UpdateChecker) + "." + nameof(GetTimeForNextUpdateCheck),
				"Param 'updateCheckTimes' must not be null or empty!");
			// MaxValue means the cyclic check can never be reached.
			return DateTime.MaxValue;
		}

		/// <summary>
		/// The event handler for the OnUpdateCheckTimeReached event.
		/// </summary>
		protected virtual void OnUpdateCheckTimeReached()
		{
			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(OnUpdateCheckTimeReached), "called.");
			var updateCheckTimeReached = this.UpdateCheckTimeReached;

			if (updateCheckTimeReached != null)
			{
				updateCheckTimeReached(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Cyclically checks whether the update check time is reached and if so, triggers a UI update.
		/// </summary>
		private void CyclicUpdateCheck()
		{

			// The minutes are random, 0 to 54, and chosen once per run, which spreads the checks
			// from many clients within the 10 and 15 o'clock hours.
			var random = new Random();
			var newUpdateCheckTimes = new List<TimeSpan>{new TimeSpan(10, random.Next(0, 55), 0), new TimeSpan(15, random.Next(0, 55), 0) };
			DateTime timeForNextUpdateCheck = GetTimeForNextUpdateCheck(newUpdateCheckTimes, DateTime.Now);
            TricLogger.Info(nameof(UpdateChecker) + "." + nameof(CyclicUpdateCheck), "started: Time for next update check: {0}", timeForNextUpdateCheck);

			while (isCyclicUpdateCheckActive)
            {
                DateTime currentDateTime = DateTime.Now;

                // A strict greater-than, so the event fires on the first one-second poll after the
                // target time is passed.
                if (currentDateTime.CompareTo(timeForNextUpdateCheck) > 0)
                {
                    OnUpdateCheckTimeReached();
					// Uses the current time as the reference so the time just reached moves to a
					// later slot and does not fire again.
					timeForNextUpdateCheck = GetTimeForNextUpdateCheck(newUpdateCheckTimes, currentDateTime);
					TricLogger.Info(nameof(UpdateChecker) + "." + nameof(CyclicUpdateCheck), "Time for next update check: {0}", timeForNextUpdateCheck);
				}

                // One-second polling also sets how quickly DeactivateCyclicUpdateCheck returns.
                Thread.Sleep(1000);
			}
			TricLogger.Info(nameof(UpdateChecker) + "." + nameof(CyclicUpdateCheck), "terminated.");
		}

        /// <summary>
        /// Called to check if the file is already on the shared storage.
        /// </summary>
        /// <param name="meltaNexPackage">Package information from meltaNex service.</param>
        private bool IsMeltaNexPackageOnSharedStorage(IILeanPackage meltaNexPackage)
        {
            return File.Exists(Path.Combine(meltaNexService.GetMeltaNexSharedStoragePath(), meltaNexPackage.FileName));
        }
    }
}

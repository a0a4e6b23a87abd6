/*
 * Coordinates checking for, installing, repairing and uninstalling the launcher-managed software
 * packages and SWI data, reporting each step to the user through an IInstallationProcessCallback.
 * The constructor reads installed state from the registry and wires the update checker and
 * scheduler events. Those timer events and calls from the UI lead into
 * StartInstallationUpdateProcess, the launcher update or the uninstall paths. Installs, uninstalls
 * and obsolete-package removals each run as an IstaInstallationSession on a background Task. Its
 * continuation, FinalizeInstallationUpdateTask, marks the session inactive, re-arms automatic
 * checks and refreshes the bound properties from the registry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System.Runtime.InteropServices;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    /// <summary>
    /// Exposes installed-state properties through INotifyPropertyChanged for binding. Every setter
    /// of those properties raises PropertyChanged, including setters called from the background
    /// continuation in FinalizeInstallationUpdateTask, so handlers may run on a thread-pool thread.
    /// </summary>
    class IstaInstallationService : INotifyPropertyChanged, IIstaInstallationService, IDisposable
    {
        #region Constants & Inner classes

        /// <summary>
        /// Process names checked by IsIstaRunning. Process.GetProcessesByName expects names without
        /// the .exe extension, and a match on any single entry counts as a running instance.
        /// </summary>
        private static readonly string[] IstaProcessNames = {
            "FscValidationHost",    //Fsc-Service (64Bit)
            "PsdzServiceHost",      //Programming-Host (32Bit)
            "ISTAGUI",              //ISTA+ (64Bit), removed at 10_2019
            "IstaOperation",        //ISTA+ (64Bit), from 10_2019
            "IstaServicesHost",     //ISTA Services Host, from ITL
        };

        /// <summary>
        /// Caught by StartInstallationUpdateProcess around the package query, where it is logged as
        /// a user cancel and mapped to the result (false, 99).
        /// </summary>
        private sealed class UserCanceledException : Exception
        {
            public UserCanceledException() :
                base()
            {
            }
        }

        /// <summary>
        /// Win32 import with SetLastError enabled, so a failed call's error code can be read
        /// afterwards through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr tokenHandle, TokenInformationClass tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        #endregion

        #region Members

        /// <summary>
        /// Receives every user-facing notification and decision. Several of its methods block until
        /// the user answers, and their bool results decide whether a flow continues or ends.
        /// </summary>
        private readonly IInstallationProcessCallback installationProcessCallback;
        private readonly IIstaInstallationsRequirements istaInstallationsRequirements;
        private readonly IIstaRegistry istaRegistry;
        private readonly IIstaTaskFactory istaTaskFactory;
        /// <summary>
        /// Used both for the cyclic background check and as the query front end for available
        /// packages. Its PackageAvailabilityChecker also carries the ForceInstallSwiData and
        /// ForceUninstall flags and the not-available and not-published package lists that are read
        /// after a query.
        /// </summary>
        private readonly UpdateChecker updateChecker;
        /// <summary>
        /// Raises the two timed events handled below. It is deactivated while a session runs and
        /// re-activated through ActivateUpdateScheduler only when auto update is enabled in the
        /// registry.
        /// </summary>
        private readonly UpdateScheduler updateScheduler;
        private readonly UpdateService updateService;
        private readonly BetaTestSettings betaTestSettings;

        /// <summary>
        /// Cached installed-software snapshot. It is re-read from the registry before each query
        /// and after each session, so between those points it can lag behind the real installation.
        /// </summary>
        private IIstaSoftwareInfo installedIstaSoftwareInfo;
        private bool isUpdateAvailable;
        /// <summary>
        /// Most recent session started by this service. It is kept after it finishes until
        /// ClearCurrentSession drops it, and its IsActive flag blocks a second concurrent start.
        /// </summary>
        private IIstaInstallationSession istaInstallationSession;
        /// <summary>
        /// Receives status writes such as update availability, installation status and the lock
        /// file, and performs scheduler settings storage and SWI data removal.
        /// </summary>
        private readonly IIstaLauncherServiceClient istaLauncherService;
        private string equivalentIstapVersion;
        private bool isIstapVersionVisible;
        /// <summary>
        /// Backing flag; GetInstallableSoftware reads this field directly in its preselection test.
        /// </summary>
        private bool isSwiDataInstalled;
        private bool programmingDataAvailable;
        /// <summary>
        /// Continuation task of the latest uninstall session. It is set only when UninstallPackage
        /// actually starts a session, so callers null it first and test it afterwards to learn
        /// whether the uninstall began.
        /// </summary>
        private Task uninstallationTask;

        #endregion

        #region Construction

        /// <summary>
        /// All five dependencies are required and checked before any is stored. Installed state is
        /// read once here. ProgrammingDataAvailable starts equal to IsSwiDataInstalled and is
        /// widened later by GetInstallableSoftware when SWI packages are offered. Event handlers
        /// are attached to the scheduler and checker, and Dispose detaches them again.
        /// </summary>
        internal IstaInstallationService(IIstaLauncherServiceClient istaLauncherService, IInstallationProcessCallback installationProcessCallback,
            IIstaRegistry istaRegistry, IIstaInstallationsRequirements istaInstallationsRequirements, IIstaTaskFactory istaTaskFactory)
        {
            if (istaLauncherService == null)
                throw new ArgumentNullException(nameof(istaLauncherService));
            if (installationProcessCallback == null)
                throw new ArgumentNullException(nameof(installationProcessCallback));
            if (istaRegistry == null)
                throw new ArgumentNullException(nameof(istaRegistry));
            if (istaInstallationsRequirements == null)
                throw new ArgumentNullException(nameof(istaInstallationsRequirements));
            if (istaTaskFactory == null)
                throw new ArgumentNullException(nameof(istaTaskFactory));

            this.istaLauncherService = istaLauncherService;
            this.installationProcessCallback = installationProcessCallback;
            this.istaRegistry = istaRegistry;
            this.istaInstallationsRequirements = istaInstallationsRequirements;
            this.istaTaskFactory = istaTaskFactory;

            this.InstalledIstaSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();

            this.updateScheduler = new UpdateScheduler(this.istaRegistry);
            this.updateScheduler.UpdateTimeReached += this.UpdateSchedulerOnUpdateTimeReached;
            this.updateScheduler.IstaLauncherUpdateTimeReached += this.UpdateSchedulerOnIstaLauncherUpdateTimeReached;
            this.updateService = new UpdateService(this.istaRegistry);

            this.updateChecker = new UpdateChecker(this.istaInstallationsRequirements.OnlineUpdateService, this.istaRegistry);
            this.updateChecker.UpdateCheckTimeReached += this.UpdateCheckerOnUpdateCheckTimeReached;

            this.IsSwiDataInstalled = this.GetSwiInstallationStatus(this.InstalledIstaSoftwareInfo);
            this.ProgrammingDataAvailable = this.IsSwiDataInstalled;
            this.EquivalentIstapVersion = this.istaRegistry.GetEquivalentIstapVersion();
            // The equivalent version is shown only when SWI data is installed and the registry
            // returns a non-empty version string; a null or empty string hides it.
            this.IsIstapVersionVisible = this.IsSwiDataInstalled && !String.IsNullOrEmpty(this.EquivalentIstapVersion);

            this.betaTestSettings = new BetaTestSettings(this.installationProcessCallback,this.istaLauncherService);
        }

        /// <summary>
        /// Arms automatic checks only when the registry reports an application or tele-service
        /// version. On a machine with nothing installed, neither the cyclic check nor the scheduler
        /// is started.
        /// </summary>
        public void StartUpdateChecker()
        {
            if (this.IsIstaAlreadyInstalled)
            {
                this.updateChecker.ActivateCyclicUpdateCheck();
                this.ActivateUpdateScheduler();
            }
        }

        /// <summary>
        /// Persists the scheduler's hour, minute, days and active flag through the launcher
        /// service. Failures are reported to the user wrapped in an AggregateException and are not
        /// rethrown.
        /// </summary>
        public void SaveUpdateSchedulerSettings(bool doneByUser = false)
        {
            try
            {
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(this.SaveUpdateSchedulerSettings)}", $"called. (doneByUser: {doneByUser})");

                var updateHour = this.updateScheduler.UpdateHour;
                var updateMinute = this.updateScheduler.UpdateMinute;
                var updateDays = this.updateScheduler.UpdateDays;
                var active = this.updateScheduler.IsActive;
                // The active flag is passed only for user-made changes. For example, doneByUser
                // false sends null in its place, so automatic saves write the time and days
                // without that flag.
                this.istaLauncherService.SaveUpdateSchedulerSettings(updateHour, updateMinute, updateDays, doneByUser ? (bool?) active : null);

                // The sleep-mode notice is shown only when the user switched scheduling on. It is
                // not shown on automatic saves or when scheduling is off.
                if (active && doneByUser)
                {
                    this.installationProcessCallback.NotifyUserAboutSleepModeInCaseOfAutomaticUpdate();
                }
            }
            catch (Exception ex)
            {
                this.installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(ex));
            }
        }

        /// <summary>
        /// Hands the URL to the launcher service; any exception is shown to the user instead of
        /// propagating.
        /// </summary>
        public void RegisterURL(string urlStr)
        {
            try
            {
                istaLauncherService.RegisterURL(urlStr);
            }
            catch (Exception ex)
            {
                this.installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(ex));
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Raised by OnPropertyChanged from each property setter below. The setters do not compare
        /// old and new values, so assigning an unchanged value still raises the event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns an instance of <see cref="IIstaSoftwareInfo"/> which contains information about current installed ISTA software.
        /// </summary>
        public IIstaSoftwareInfo InstalledIstaSoftwareInfo
        {
            get { return this.installedIstaSoftwareInfo; }
            set
            {
                this.installedIstaSoftwareInfo = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the status of ISTA installation.
        /// </summary>
        public bool IsIstaAlreadyInstalled => this.istaRegistry.GetIstaApplicationVersion() != null ||
                                              this.istaRegistry.GetTeleServiceVersion() != null;

        /// <summary>
        /// Indicates whether an ISTA update is available.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return this.isUpdateAvailable; }
            // Set true by StartInstallationUpdateProcess and by the cyclic check when packages are
            // found. It is reset to false after every finished session.
            private set
            {
                this.isUpdateAvailable = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Current & running <see cref="IIstaInstallationSession"/> for installation update process or null.
        /// </summary>
        public IIstaInstallationSession IstaInstallationSession
        {
            get { return this.istaInstallationSession; }
            // Assigned only after the session's task has been started, and replaced by each new
            // session. ClearCurrentSession resets it only for an inactive session.
            private set
            {
                this.istaInstallationSession = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns an instance of <see cref="IUpdateScheduler"/> to define when the check for updates should be executed.
        /// </summary>
        public IUpdateScheduler UpdateScheduler { get { return this.updateScheduler; } }

        /// <summary>
        /// Returns an instance of <see cref="IUpdateService"/> to define online or offline update mode.
        /// </summary>
        public IUpdateService UpdateService { get { return this.updateService; } }

        /// <summary>
        /// Returns the equivalent ISTA+ Version available for the installed ISTA-P features and delivered SWI-data.
        /// </summary>
        public string EquivalentIstapVersion
        {
            get { return equivalentIstapVersion; }
            // Public setter, but the constructor, RemoveSwiData and FinalizeInstallationUpdateTask
            // refresh it from the registry, which overwrites any value set from outside.
            set
            {
                equivalentIstapVersion = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the visibility of the equivalent ISTA+ Version
        /// </summary>
        public bool IsIstapVersionVisible
        {
            get { return isIstapVersionVisible; }
            private set
            {
                isIstapVersionVisible = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the visibility of the current IsSwiDataInstalled status
        /// </summary>
        public bool IsSwiDataInstalled
        {
            get { return this.isSwiDataInstalled; }
            private set
            {
                this.isSwiDataInstalled = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the visibility of the current ProgrammingDataAvailable status (if already installed or available)
        /// </summary>
        public bool ProgrammingDataAvailable
        {
            get { return this.programmingDataAvailable; }
            // Public setter. GetInstallableSoftware sets it true when any offered SWI package type
            // has at least one package, or when SWI data is already installed.
            set
            {
                this.programmingDataAvailable = value;
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Created in the constructor with the same callback and launcher service that this class
        /// uses.
        /// </summary>
        public IBetaTestSettings BetaTestSettings
        {
            get { return this.betaTestSettings; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Clears currently running <see cref="IstaInstallationService"/>.
        /// </summary>
        public void ClearCurrentSession()
        {
            // Does nothing if no session was ever set.
            if (this.IstaInstallationSession != null && !this.IstaInstallationSession.IsActive)
                this.IstaInstallationSession = null;
        }

        /// <summary>
        /// Unsubscribe all events from subscribers.
        /// </summary>
        public void Dispose()
        {
            // Detaches the handlers attached in the constructor before disposing the scheduler and
            // checker, then drops any shared-storage connection. Session tasks that are still
            // running are not stopped here.
            updateScheduler.IstaLauncherUpdateTimeReached -= UpdateSchedulerOnIstaLauncherUpdateTimeReached;
            updateScheduler.UpdateTimeReached -= UpdateSchedulerOnUpdateTimeReached;
            updateScheduler.Dispose();
            updateChecker.UpdateCheckTimeReached -= this.UpdateCheckerOnUpdateCheckTimeReached;
            updateChecker.Dispose();
            this.istaInstallationsRequirements.DropConnectionToSharedStorageIfExists();
        }

        /// <summary>
        /// Exits the process after the given delay without blocking the caller, so
        /// StartInstallationUpdateProcess can return its (true, 1) result first; the exit code is
        /// always 0.
        /// </summary>
        private async void QuitDelayed(int milliSeconds)
        {
            await Task.Delay(milliSeconds);
            Environment.Exit(0);
        }

        /// <summary>
        /// Starts the process for checking for an update and in case it is available starting the installation.
        /// </summary>
        /// <param name="silentMode">Indicates whether the ISTA update process should be started without user interaction.</param>
        /// <param name="onlyCheckForUpdates">just want to check for updates. no error messages</param>
        public Tuple<bool, int> StartInstallationUpdateProcess(bool silentMode, bool repairMode, bool checkForIstaLauncherUpdates, bool installSwiData,
            bool onlyCheckForUpdates, bool quitForUpdateDelayed, IIstaVersion desiredVersion = null)
        {
            // Item1 is true on the delayed-restart path, when an update was found (whether or not
            // it was then installed), and when an obsolete-package removal session started. Item2
            // holds a code set at each return below. The outer catch turns this default 99 into
            // 10, while a 10 or 11 set before an exception is kept.
            int returnDiagCode = 99; // 99 ... no specific error 
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                $"called. (silentMode: {silentMode}, repairMode: {repairMode}, checkForIstaLauncherUpdates: {checkForIstaLauncherUpdates}, " +
                $"installSwiData: {installSwiData}, onlyCheckForUpdates: {onlyCheckForUpdates}, quitForUpdateDelayed: {quitForUpdateDelayed})");

            try
            {
                // check CPU and memory
                var deniedSystemRequirementsCpu = this.istaInstallationsRequirements.CheckSystemRequirements();
                // Availability is reset to No up front, so a run that returns early never leaves
                // an earlier Yes in place. The found-update branch sets it to Yes, and the outer
                // catch sets it to NotInstallable.
                istaLauncherService.SetIstaUpdateAvailability($"No");
                // A set of denied requirements blocks with code 11 only when CpuEightCore is not
                // among them. When CpuEightCore is present, even alongside other denials, the user
                // is only warned. For example, {CpuEightCore} warns and continues, while a set
                // with one other entry and no CpuEightCore stops here. Pure update checks skip
                // both branches.
                if (!onlyCheckForUpdates && deniedSystemRequirementsCpu.Count > 0 &&
                    !deniedSystemRequirementsCpu.ContainsKey(InsufficientSystemRequirement.CpuEightCore))
                {
                    this.installationProcessCallback.NotifyUserAboutUnsupportedDevice(deniedSystemRequirementsCpu, false);
                    return new Tuple<bool, int>(false, 11);
                }
                if (!onlyCheckForUpdates && deniedSystemRequirementsCpu.ContainsKey(InsufficientSystemRequirement.CpuEightCore))
                {
                    this.installationProcessCallback.NotifyUserAboutUnsupportedDevice(deniedSystemRequirementsCpu, false);
                }

                // Check Shared Storage Access
                this.istaInstallationsRequirements.CheckSharedStorageAccess(silentMode);

                bool updateIsNecessary;

                //Check for new ISTA launcher update.
                if (checkForIstaLauncherUpdates)
                {
                    // restartThis is true only after the new launcher setup was started.
                    // updateIsNecessary is true when an update exists but the user declined it,
                    // which ends this run with code 11 before any package work.
                    bool restartThis = TryUpdateIstaLauncherIfNecessary(silentMode, out updateIsNecessary);

                    if (updateIsNecessary)
                    {
                        return new Tuple<bool, int>(false, 11);
                    }

                    if (restartThis)
                    {
                        // With delayed quit the method still returns (true, 1) and the process
                        // exits about 500 ms later. Otherwise it exits at once, and nothing after
                        // this point runs.
                        if (quitForUpdateDelayed)
                        {
                            this.QuitDelayed(500);
                            return new Tuple<bool, int>(true, 1);
                        }
                        else
                        {
                            Environment.Exit(0);
                        }
                    }
                }

                //Check for previous/already running installation update session
                if (this.istaInstallationSession != null && this.istaInstallationSession.IsActive)
                {
                    // A session that was started earlier and not yet finalized blocks a new one
                    // with code 5. IsActive is cleared only by FinalizeInstallationUpdateTask.
                    TricLogger.Warning(
                        $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                        "There is still running another ISTA installation process!");
                    return new Tuple<bool, int>(false, 5);
                }

                // When IsMeltaNexActive fails, an update check returns code 10 quietly, while a
                // real run throws so the outer catch reports it. returnDiagCode is already 10 at
                // that point, so that code is kept.
                if (!this.istaInstallationsRequirements.IsMeltaNexActive())
                {
                    returnDiagCode = 10; //ISPI is not active or available
                    if (onlyCheckForUpdates)
                        return new Tuple<bool, int>(false, 10);
                    else
                        throw new IspiAdminClientNotFoundException();
                }

                //Check for ISTA+ updates (incl. SWI-data)
                IIstaSoftware installableSoftware;
                try
                {
                    // Trigger refresh of current installation meta-data
                    this.InstalledIstaSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();

                    // Repair mode passes null as the installed info, so the update checker gets no
                    // installed versions to compare against. silentMode is passed as the
                    // preselection flag, so silent runs choose the SWI data type without asking.
                    try
                    {
                        //Load currently installed software info, remove it in case of "repair mode"
                        installableSoftware = GetInstallableSoftware(repairMode ? null : this.InstalledIstaSoftwareInfo,
                            silentMode, installSwiData, onlyCheckForUpdates, desiredVersion);
                    }
                    catch (Exception e)
                    {
                        // Marks package lookup failures with code 11 before rethrowing, including
                        // MissingMetaDataException when a first installation finds nothing to
                        // install. The outer catch keeps this code because it is no longer 99.
                        returnDiagCode = 11;//in case we don t have a package
                        throw e;
                    }
                    // A null result, for example when the user cancels the SWI data choice, ends
                    // the run with code 0.
                    if (installableSoftware == null)
                        return new Tuple<bool, int>(false, 0); //Installation aborted by user

                    // In repair mode, an offered product version older than the installed one is
                    // refused with code 99 after the user is told both versions.
                    // IsDowngradePackageAvailable compares the full versions with CompareTo.
                    if (repairMode && IsDowngradePackageAvailable(installableSoftware.Info)) //prevent false error message into IstaWpf
                    {
                        installationProcessCallback.NotifyUserAboutUnsupportedDowngrade(InstalledIstaSoftwareInfo.ProductVersion.ToString(), installableSoftware?.Info?.ProductVersion?.ToString() ?? "N/A");
                        return new Tuple<bool, int>(false, 99);
                    }
                }
                catch (UserCanceledException)
                {
                    TricLogger.Info(
                        $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                        "Process canceled by user.");
                    return new Tuple<bool, int>(false, 99);
                }

                // Obsolete packages are tracked separately from the installable Packages. They are
                // attached to the install info when installing, or removed on their own when
                // nothing else is offered.
                bool isObsoletePackageProcess = installableSoftware?.ObsoletePackages != null && installableSoftware.ObsoletePackages.Any();

                // An update exists only when the Packages list is non-empty. A result with only
                // obsolete packages goes to the else branch.
                if (installableSoftware != null && installableSoftware.Packages.Any())
                {
                    // Software update is available
                    IsUpdateAvailable = true;
                    istaLauncherService.SetIstaUpdateAvailability($"Yes");

                    if (!onlyCheckForUpdates)
                    {
                        if (isObsoletePackageProcess)
                        {
                            // Stores the obsolete packages on the software info that the session
                            // receives as part of installableSoftware.
                            installableSoftware.Info.SetObsoletePackages(installableSoftware.ObsoletePackages);
                        }

                        TricLogger.Info(
                            $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                            $"Software to install: {installableSoftware.Info}");

                        // check CPU and memory - now also for packages to install 
                        deniedSystemRequirementsCpu = this.istaInstallationsRequirements.CheckSystemRequirements(true);
                        // True when any offered SWI package type has at least one package.
                        // Comparing the result with true treats a null map as no SWI data.
                        var hasSwidataPackages = installableSoftware.SwiDataPackagesByPackageType?.Any(keyValuePair => keyValuePair.Value.Any()) == true;

                        // Same rule as the first requirement check, applied only when SWI data is
                        // offered: without CpuEightCore among the denials it stops with code 11,
                        // and with it the user is only warned.
                        if (hasSwidataPackages && deniedSystemRequirementsCpu.Count > 0 &&
                            !deniedSystemRequirementsCpu.ContainsKey(InsufficientSystemRequirement.CpuEightCore))
                        {
                            this.installationProcessCallback.NotifyUserAboutUnsupportedDevice(deniedSystemRequirementsCpu, false);
                            return new Tuple<bool, int>(false, 11);
                        }

                        if (hasSwidataPackages && deniedSystemRequirementsCpu.ContainsKey(InsufficientSystemRequirement.CpuEightCore))
                        {
                            this.installationProcessCallback.NotifyUserAboutUnsupportedDevice(deniedSystemRequirementsCpu, false);
                        }

                        // A forced uninstall applies only when a product version is installed. The
                        // ForceUninstall flag is read from the package availability checker after
                        // the availability query above.
                        bool isForceUnInstallNecessary = this.InstalledIstaSoftwareInfo.ProductVersion != null && this.updateChecker.PackageAvailabilityChecker.ForceUninstall;

                        // Interactive runs ask the user and may uninstall first behind a progress
                        // dialog. Silent runs only perform a forced uninstall and wait for it on
                        // this thread.
                        if (!silentMode)
                        {
                            if (!this.installationProcessCallback.GetUserDecisionAboutInstallingNewSoftware(installableSoftware.Info))
                            {
                                TricLogger.Info(
                                    $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                                    $"{nameof(IInstallationProcessCallback.GetUserDecisionAboutInstallingNewSoftware)}() returned false!");

                                // Declining still refreshes IsSwiDataInstalled, because
                                // GetInstallableSoftware set it from the info passed in, which is
                                // null in repair mode.
                                this.IsSwiDataInstalled = this.GetSwiInstallationStatus(this.InstalledIstaSoftwareInfo);
                                return new Tuple<bool, int>(false, 99);
                            }

                            // Any remaining denied requirement, including CpuEightCore alone, gets
                            // this extra notice once the user has agreed to install.
                            if (deniedSystemRequirementsCpu.Count > 0)
                            {
                                this.installationProcessCallback.NotifyUserAboutUnsupportedDeviceForISTA4(deniedSystemRequirementsCpu);
                            }

                            // A running MSI setup ends the interactive run with code 0 after
                            // telling the user. The check is repeated later for silent runs too.
                            if (CheckOngoingMsiInstallations(true))
                            {
                                return new Tuple<bool, int>(false, 0);
                            }

                            // Uses the cached field. For example, an installed and an offered
                            // version with equal Major, Minor and Patch, and Revision 10 installed
                            // against 12 offered, match here, so the old version is removed before
                            // installing.
                            if (IsSameRevisionButHigherBuildNumber(this.installedIstaSoftwareInfo.ProductVersion, installableSoftware.Info.ProductVersion) || isForceUnInstallNecessary)
                            {
                                if (!this.ShouldUninstallIstaMessage())
                                {
                                    return new Tuple<bool, int>(false, 0); //Installation aborted by user for uninstalling old version
                                }
                                // UninstallIsta starts its own session and returns at once, so
                                // the install session below waits until the uninstall has ended.
                                this.uninstallationTask = null;
                                this.UninstallIsta();
                                // Still being null means UninstallPackage returned without a
                                // session because the user stopped at the running-instance prompt.
                                if (this.uninstallationTask == null)
                                {
                                    return new Tuple<bool, int>(false, 0); //Uninstalling aborted by user because ISTA is running
                                }
                                // Blocks behind a modal dialog until the uninstall continuation,
                                // including FinalizeInstallationUpdateTask, has run. The install
                                // below therefore starts only after the uninstall has finished.
                                this.installationProcessCallback.ShowModalProgressDialogUntilTaskTermination(this.uninstallationTask, null);
                            }

                        }
                        else
                        {
                            // A silent run performs only a forced uninstall, never the
                            // same-revision one, and it blocks on Wait without showing a dialog.
                            if (isForceUnInstallNecessary)
                            {
                                this.uninstallationTask = null;
                                this.UninstallIsta();
                                if (this.uninstallationTask == null)
                                {
                                    return new Tuple<bool, int>(false, 0);
                                }
                                this.uninstallationTask.Wait();
                            }
                        }

                        // Check for enough space for download, check the required storage on the partition for download and partition for installation
                        StorageAvailabilityChecker storageAvailabilityChecker = new StorageAvailabilityChecker();
                        var downloadLocation = this.istaInstallationsRequirements.GetDownloadLocation();
                        var iStaMainPartitionLocation = this.istaInstallationsRequirements.GetIstaPackagePath();
                        var istaInstallationLocation = this.istaInstallationsRequirements.IstaRegistry.GetIstaInstallationLocation();

                        // Only the drive roots are compared, by name and without regard to case:
                        // C:\ and c:\ match. A package path on C: with downloads on D: throws
                        // TempAndDownloadNotOnSameDriveException, which the outer catch reports
                        // with code 10.
                        DriveInfo iStaMainPartitionLocationDrive = new DriveInfo(Path.GetPathRoot(iStaMainPartitionLocation));
                        DriveInfo downloadLocationDrive = new DriveInfo(Path.GetPathRoot(downloadLocation));

                        if (!iStaMainPartitionLocationDrive.Name.Equals(downloadLocationDrive.Name, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new TempAndDownloadNotOnSameDriveException();
                        }
                        // Checks free space for the offered packages against both the package path
                        // and the installation location.
                        storageAvailabilityChecker.CheckSpaceForDownload(installableSoftware.Packages, iStaMainPartitionLocation, istaInstallationLocation);

                        // check if ISTA is running
                        while (IsIstaRunning())
                        {
                            // if user wants to abort the installation process
                            if (!this.installationProcessCallback.NotifyUserAboutRunningIstaInstance())
                            {
                                // Declining the running-instance prompt ends the run with code 11.
                                // Agreeing re-checks the processes and asks again while any of
                                // them is still found.
                                TricLogger.Info(
                                    $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                                    "There is still running an instance of ISTA, but user aborted the installation process.");
                                return new Tuple<bool, int>(false, 11);
                            }
                        }

                        // to be executed on silent update where no user decision is available
                        if (silentMode)
                        {
                            // Silent runs get this notice only after all checks have passed, right
                            // before the session starts.
                            installationProcessCallback.NotifyUserAboutNewUpdateInstallation();
                        }

                        // Check if MSI installation is running; this will be continued after that process has finished
                        if (CheckOngoingMsiInstallations(!silentMode))
                        {
                            // Silent runs stop here quietly with code 0 when another MSI setup
                            // holds its mutex; interactive runs also get the notice.
                            return new Tuple<bool, int>(false, 0);
                        }

                        // Disable auto updates during running update process
                        this.updateChecker.DeactivateCyclicUpdateCheck();
                        // Both automatic triggers stay off until FinalizeInstallationUpdateTask
                        // re-activates them, so a timer cannot start a second run in the meantime.
                        // After an uninstall above, this turns them off again, because that
                        // uninstall's finalizer re-activated them.
                        this.updateScheduler.Deactivate();

                        //Write ISTA lock file
                        this.istaLauncherService.WriteISTALockFile();
                        // Marks the installation incomplete before any package is touched. This
                        // method writes InstallationComplete when it returns, while the session
                        // task is still running.
                        this.istaLauncherService.SetInstallationStatus("InstallationIncomplete");

                        //Create and start a new installation update session and task.
                        var currentInstallationSession = new IstaInstallationSession(installableSoftware,
                            this.istaInstallationsRequirements, this.istaLauncherService, this.installationProcessCallback, this.istaTaskFactory, silentMode, repairMode);
                        // IsActive is set before the task starts, and the continuation is attached
                        // before Start. FinalizeInstallationUpdateTask therefore always follows
                        // the action and clears the flag, whether the action finishes or throws.
                        currentInstallationSession.IsActive = true;
                        // An unstarted Task with the session as its state.
                        // InstallationUpdateTaskAction runs it on a thread-pool thread, and this
                        // method returns without waiting.
                        var installationUpdateTask = new Task(InstallationUpdateTaskAction, currentInstallationSession);

                        installationUpdateTask.ContinueWith(FinalizeInstallationUpdateTask, currentInstallationSession);
                        installationUpdateTask.Start();

                        // Published after Start, so bindings see the session only once its task is
                        // running.
                        this.IstaInstallationSession = currentInstallationSession;
                    }

                    // Also written for a pure update check that found packages; both paths return
                    // (true, 1).
                    this.istaLauncherService.SetInstallationStatus("InstallationComplete");
                    return new Tuple<bool, int>(true, 1);
                }
                else
                {
                    // No installable packages were found: the availability flag drops, and only
                    // interactive runs get feedback.
                    this.IsUpdateAvailable = false;
                    TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}", "Software is up-to-date!");

                    if (!silentMode)
                    {
                        if (isObsoletePackageProcess)
                        {
                            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}", "following obsolete packages must be deinstalled: {0}", string.Join(",", installableSoftware.ObsoletePackages));

                            this.installationProcessCallback.NotifyUserAboutObsoletePackages(installableSoftware.ObsoletePackages?.Select((item) => item.PackageName + " Version: " + item.Version?.ToString()));
                            // Obsolete packages alone are removed through their own session. Item1
                            // reports whether that session started, and code 11 is returned in
                            // both cases.
                            return new Tuple<bool, int>(this.UninstallObsoletePackage(installableSoftware.ObsoletePackages, silentMode), 11); // Recheck all Software again!
                        }
                        else
                        {
                            this.installationProcessCallback.NotifyUserAboutSoftwareIsUpToDate();
                        }
                    }

                    // Reached by silent runs and by interactive up-to-date results, both with code
                    // 0.
                    return new Tuple<bool, int>(false, 0);
                }
            }
            catch (Exception ex)
            {
                // Only the untouched 99 default becomes 10. For example, a package lookup failure
                // keeps 11, and the IsMeltaNexActive failure keeps 10.
                returnDiagCode = returnDiagCode == 99 ? 10 : returnDiagCode;
                // Pure update checks fail quietly. Real runs mark the update NotInstallable, store
                // the unavailable and unpublished package lists from the last query in the
                // registry, and report the exception.
                if (!onlyCheckForUpdates)
                {
                    if (this.istaLauncherService == null)
                    {
                        TricLogger.Error($"{nameof(PackageAvailabilityChecker)}.{nameof(StartInstallationUpdateProcess)}()", $"IstaLauncherService is null.");
                    }
                    else
                    {
                        this.istaLauncherService.SetIstaUpdateAvailability($"NotInstallable");
                        this.istaLauncherService.SetUninstallablePackagesInRegistry(updateChecker.PackageAvailabilityChecker.NotAvailablePackages, this.updateChecker.PackageAvailabilityChecker.NotPublishedPackages);
                        TricLogger.Warning($"{nameof(PackageAvailabilityChecker)}.CollectInstallablePackagesMain",
                            $"Not available Packages '{string.Join(", ", this.updateChecker.PackageAvailabilityChecker.NotAvailablePackages)}' \n" +
                            $"Not published Packages '{string.Join(", ", this.updateChecker.PackageAvailabilityChecker.NotPublishedPackages)}' \n" +
                            $"IstaUpdateAvailability: 'NotInstallable' ");
                        TricLogger.Warning("bla", ex.StackTrace);
                    }

                    this.installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(ex));
                }
            }

            return new Tuple<bool, int>(false, returnDiagCode);
        }

        /// <summary>
        /// Re-reads the installed info, asks the update checker for the matching uninstall package,
        /// and starts it as a session without waiting. Whether it started is visible only through
        /// uninstallationTask.
        /// </summary>
        public void UninstallIsta()
        {
            this.InstalledIstaSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();
            IIstaPackage uninstallIN = this.updateChecker.GetUninstallPackage(this.InstalledIstaSoftwareInfo);
            UninstallPackage(uninstallIN);
        }

        /// <summary>
        /// True only when both versions exist, Major, Minor and Patch are equal, and the new
        /// Revision is strictly higher. Equal revisions or a higher Patch give false.
        /// </summary>
        private bool IsSameRevisionButHigherBuildNumber(IIstaVersion currentIstaVersion,IIstaVersion newIstaVersion)
        {
            return
                currentIstaVersion != null &&
                newIstaVersion != null &&
                currentIstaVersion.Major == newIstaVersion.Major &&
                currentIstaVersion.Minor == newIstaVersion.Minor &&
                currentIstaVersion.Patch == newIstaVersion.Patch &&
                newIstaVersion.Revision > currentIstaVersion.Revision;
        }

        /// <summary>
        /// Blocking yes/no question to the user; false cancels the install with code 0.
        /// </summary>
        private bool ShouldUninstallIstaMessage()
        {
            return this.installationProcessCallback.GetUserDecisionAboutUninstallingIsta();
        }

        /// <summary>
        /// Returns false only when the user stops at the running-instance prompt. Otherwise it
        /// starts a one-package session like the install path and stores the continuation, not the
        /// action, in uninstallationTask, so anyone waiting on it also waits for finalization.
        /// </summary>
        private bool UninstallPackage(IIstaPackage uninstallPackage)
        {
            while (IsIstaRunning())
            {
                //if user wants to abort the installation process
                if (!this.installationProcessCallback.NotifyUserAboutRunningIstaInstance())
                {
                    TricLogger.Info(
                        $"{nameof(IstaInstallationService)}.{nameof(this.UninstallPackage)}",
                        "There is still running an instance of ISTA, but user aborted the installation process.");
                    return false;
                }
            }

            // Disable auto updates during running update process
            this.updateChecker.DeactivateCyclicUpdateCheck();
            this.updateScheduler.Deactivate();

            //Create and start a new installation update session and task.
            var currentInstallationSession = new IstaInstallationSession(new List<IIstaPackage>() { uninstallPackage }, this.istaInstallationsRequirements, this.istaLauncherService, this.installationProcessCallback, this.istaTaskFactory);
            currentInstallationSession.IsActive = true;
            var installationUpdateTask = new Task(InstallationUpdateTaskAction, currentInstallationSession);

            this.uninstallationTask = installationUpdateTask.ContinueWith(this.FinalizeInstallationUpdateTask, currentInstallationSession);
            installationUpdateTask.Start();

            this.IstaInstallationSession = currentInstallationSession;
            return true;
        }


        /// <summary>
        /// Removes the installed SWI data of one package type on a background task behind a modal
        /// dialog, after making sure no listed process runs. The finally block refreshes the bound
        /// properties from the registry on every outcome, including the early return.
        /// </summary>
        public void RemoveSwiData()
        {
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(RemoveSwiData)}()", "called. ");
            PackageTypeBase packageType;
            try
            {
                while (IsIstaRunning())
                {
                    //if user wants to abort the installation process
                    if (!installationProcessCallback.NotifyUserAboutRunningIstaInstance())
                    {
                        TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(RemoveSwiData)}()", "There is still running an instance of ISTA, but user aborted the removing process.");
                        return;
                    }
                }

                // Takes the first recorded SWI package type. With no entries, FirstOrDefault
                // yields a default pair, so its Key is the default PackageTypeBase value. A null
                // map throws into the catch below.
                packageType = InstalledIstaSoftwareInfo.SwiDataPackageTypeVersions.FirstOrDefault().Key;
                // The removal first updates the in-memory info, then calls the launcher service.
                // The task runs on the thread pool while the dialog holds the caller.
                var task = Task<bool>.Factory.StartNew(_ =>
                {
                    InstalledIstaSoftwareInfo.RemovePackageVersionFromSoftwareInfo(packageType);
                    this.istaLauncherService.RemoveSwiData(packageType);
                    return true;
                }, null);
                // The string is a resource key for the dialog text, as in the launcher download.
                this.installationProcessCallback.ShowModalProgressDialogUntilTaskTermination(task, "SDPUninstallingMessage");

                this.installationProcessCallback.NotifyUserAboutRemovedSwiData();
            }
            catch (Exception e)
            {
                TricLogger.Error($"{nameof(IstaInstallationService)}.{nameof(RemoveSwiData)}()", "Exception occurs due to {0}", e);
                installationProcessCallback.NotifyUserAboutErroWhileRemovingSwiData();
            }
            finally
            {
                // Runs also after the user stopped at the prompt or after an error, so the
                // displayed state is re-read from the registry in every case.
                this.InstalledIstaSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();
                this.EquivalentIstapVersion = this.istaRegistry.GetEquivalentIstapVersion();
                this.IsSwiDataInstalled = this.GetSwiInstallationStatus(this.InstalledIstaSoftwareInfo);
                this.IsIstapVersionVisible = this.IsSwiDataInstalled && !String.IsNullOrEmpty(this.EquivalentIstapVersion);
            }
        }

        /// <summary>
        /// Delegates to InlinePackageUninstallHelper; no state of this class changes.
        /// </summary>
        public void RemoveInlineData()
        {
            InlinePackageUninstallHelper.RemoveExecutionBreak();
        }

        /// <summary>
        /// Checks if there is an update available for ISTA launcher. If a new version is found,
        /// its setup is downloaded and started.
        /// </summary>
        private bool TryUpdateIstaLauncherIfNecessary(bool silentMode, out bool updateNecessary)
        {
            // Returns true only after the new launcher setup has been launched, leaving the exit
            // to the caller. updateNecessary becomes true when an update exists but the user
            // refused at either prompt, and it stays false when no update exists.
            updateNecessary = false;

            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(TryUpdateIstaLauncherIfNecessary)}", "called. (silentMode: {0})", silentMode);

            // The running assembly's version is passed to the update checker; a null result means
            // nothing newer is offered.
            Version istaLauncherVersion = GetIstaLauncherVersion();
            IILeanPackage availableIStaLauncher = this.updateChecker.GetAvailableIstaLauncherSoftware(istaLauncherVersion);

            if (availableIStaLauncher == null)
            {
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(TryUpdateIstaLauncherIfNecessary)}", "No update available.");
                return false;
            }

            //Check if ISTA is running
            if (IsIstaRunning())
            {
                //Abort the installation process for ISTA launcher GUI update.
                if (!installationProcessCallback.NotifyUserAboutRunningIstaInstance())
                {
                    // Unlike the install path, the user is asked about a running instance only
                    // once. Agreeing continues the launcher update even though the processes are
                    // still running.
                    updateNecessary = true;
                    return false;
                }
                TricLogger.Info(
                        $"{nameof(IstaInstallationService)}.{nameof(TryUpdateIstaLauncherIfNecessary)}",
                        "There is still running an instance of ISTA, but user wants to update the launcher.");
                //Logging and continue the installation process of ISTA launcher
            }

            // Interactive runs ask for consent; silent runs only announce the update.
            if (!silentMode)
            {
                //Notify and ask the user for a new ISTA launcher update installation.
                if (!installationProcessCallback.NotifyUserAboutIstaLauncherUpdate())
                {
                    updateNecessary = true;
                    return false;
                }
            }
            else
            {
                installationProcessCallback.NotifyUserAboutNewUpdateInstallation();
            }

            //Load the MSI setup of available ISTA launcher in temp folder.
            IstaPackage package = new IstaPackage();
            {
                package.Checksum = availableIStaLauncher.CheckSum;
                package.FileName = availableIStaLauncher.FileName;
                package.PackageName = availableIStaLauncher.Name;
                package.PackageType = new IstaPackageType() { XmlValue = "Unknown" };
            }

            // Only the download action is used: the package is identified by name, file name and
            // checksum, with type Unknown and a fresh CancellationTokenSource that nothing here
            // cancels.
            IstaInstallationTask loadSetupTask = istaTaskFactory.CreateTask(IstaLauncher.Contract.InstallationTaskAction.Downloading, package, this.istaInstallationsRequirements,
                new CancellationTokenSource(), false);

            //Start and wait for the installation task to be finished
            loadSetupTask.Start();

            if (!silentMode)
            {
                installationProcessCallback.ShowModalProgressDialogUntilTaskTermination(loadSetupTask, "PrepareIstaLauncherUpdate" /* Key of resource */);
            }
            // Wait blocks in both modes and surfaces a faulted download as an AggregateException
            // to the caller, which reports it.
            loadSetupTask.Wait();

            // Execute ISTA-Launcher Installation
            string pathToMsi = Path.Combine(this.istaInstallationsRequirements.GetDownloadLocation(), availableIStaLauncher.FileName);
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(TryUpdateIstaLauncherIfNecessary)}",
                "Start installation of ISTA Launcher (Ver: {0}, Path to MSI: {1})!", availableIStaLauncher.Version, pathToMsi);
            // The MSI path is the download location combined with the offered file name, passed as
            // a file Uri.
            this.istaInstallationsRequirements.OnlineUpdateService.ExecuteIstaLauncherSetup(new Uri(pathToMsi));

            // Only logs the coming exit. StartInstallationUpdateProcess and
            // UpdateSchedulerOnIstaLauncherUpdateTimeReached call Environment.Exit after the true
            // result.
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(TryUpdateIstaLauncherIfNecessary)}",
                "Exit this process (PID:{0}) with code 0.", System.Diagnostics.Process.GetCurrentProcess().Id);
            return true;
        }

        /// <summary>
        /// Starts a removal session for the given obsolete packages after the running-instance
        /// prompt loop. It returns false only if the user stops there, and otherwise returns
        /// without waiting for the removal.
        /// </summary>
        private bool UninstallObsoletePackage(IEnumerable<IIstaPackage> obsoletePackages, bool silentMode)
        {
            this.istaInstallationsRequirements.IstaRegistry.GetIstaInstallationLocation();

            while (IsIstaRunning())
            {
                //if user wants to abort the installation process
                if (!this.installationProcessCallback.NotifyUserAboutRunningIstaInstance())
                {
                    TricLogger.Info(
                        $"{nameof(IstaInstallationService)}.{nameof(StartInstallationUpdateProcess)}",
                        "There is still running an instance of ISTA, but user aborted the installation process.");
                    return false;
                }
            }

            // to be executed on silent update where no user decision is available
            if (silentMode)
            {
                installationProcessCallback.NotifyUserAboutNewUpdateInstallation();
            }

            // Disable auto updates during running update process
            this.updateChecker.DeactivateCyclicUpdateCheck();
            this.updateScheduler.Deactivate();

            //Create and start a new installation update session and task.
            var currentInstallationSession = new IstaInstallationSession(obsoletePackages, this.istaInstallationsRequirements, this.istaLauncherService, this.installationProcessCallback, this.istaTaskFactory,
                silentMode);
            currentInstallationSession.IsActive = true;
            var installationUpdateTask = new Task(InstallationUpdateTaskAction, currentInstallationSession);

            installationUpdateTask.ContinueWith(this.FinalizeInstallationUpdateTask, currentInstallationSession);
            installationUpdateTask.Start();

            this.IstaInstallationSession = currentInstallationSession;

            return true;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters call this without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Version of the executing assembly, logged for each check.
        /// </summary>
        private static Version GetIstaLauncherVersion()
        {
            Version istaLauncherVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(GetIstaLauncherVersion)}", "{0}", istaLauncherVersion);
            return istaLauncherVersion;
        }

        /// <summary>
        /// Task body for each session created by this class. It returns without running tasks if
        /// the state is not a session or if the sleep block cannot be set; the continuation still
        /// marks the session finished.
        /// </summary>
        private static void InstallationUpdateTaskAction(object state)
        {
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(InstallationUpdateTaskAction)}", $"called.");
            IstaInstallationSession istaInstallationSession = state as IstaInstallationSession;
            if (istaInstallationSession == null)
            {
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(InstallationUpdateTaskAction)}",
                    "Session was 'null', nothing to do here!.");
                return;
            }


            // Sleep prevention and its reset run on the same thread, which matters because
            // SetThreadExecutionState applies to the calling thread.
            if (!ChangeEnergySettingsToKeepPCAwake())
            {
                return;
            }

            // Runs the session's package tasks synchronously on this thread-pool thread.
            istaInstallationSession.RunTasks();

            ResetEnergySettings();

            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(InstallationUpdateTaskAction)}", $"finished.");
        }

        #region Power Settings

        /// <summary>
        /// Stores the previous execution state returned by SetThreadExecutionState so
        /// ResetEnergySettings can restore it. An exception makes it return false, which skips the
        /// session's tasks.
        /// </summary>
        private static bool ChangeEnergySettingsToKeepPCAwake()
        {
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(ChangeEnergySettingsToKeepPCAwake)}",
                "Preventing PC from going into sleep mode.");

            try
            {
                // ES_CONTINUOUS | ES_SYSTEM_REQUIRED
                previousExecutionState = NativeMethods.SetThreadExecutionState(0x80000001u);
                return true;
            }
            catch (Exception e)
            {
                TricLogger.ErrorException(
                    $"{nameof(IstaInstallationService)}.{nameof(ChangeEnergySettingsToKeepPCAwake)}", e);
            }

            return false;
        }

        /// <summary>
        /// Restores the stored execution state; failures are only logged.
        /// </summary>
        private static void ResetEnergySettings()
        {
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(ResetEnergySettings)}",
                "Resetting last energy settings.");
            try
            {
                NativeMethods.SetThreadExecutionState(previousExecutionState);
            }
            catch (Exception e)
            {
                TricLogger.ErrorException($"{nameof(IstaInstallationService)}.{nameof(ResetEnergySettings)}", e);
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances and sessions.
        /// </summary>
        private static uint previousExecutionState;

        #endregion

        #region Check for running applications

        /// <summary>
        /// Checks the names in order and stops at the first one with any process. It is called
        /// before installs, uninstalls, SWI data removal and launcher updates.
        /// </summary>
        public static bool IsIstaRunning()
        {
            foreach (var processName in IstaProcessNames)
            {
                if (Process.GetProcessesByName(processName).Any())
                {
                    TricLogger.Debug($"{nameof(IstaInstallationService)}.{nameof(IsIstaRunning)}",
                        "Process '{0}' is still running.", processName);
                    return true;
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Activates the scheduler only when auto update is enabled in the registry; otherwise the
        /// scheduler is left as it is.
        /// </summary>
        private void ActivateUpdateScheduler()
        {
            if (this.istaRegistry.IsAutoUpdateEnabled())
            {
                this.updateScheduler.Activate();
            }
        }

        /// <summary>
        /// Continuation for each session task, run on a thread-pool thread whatever the task's
        /// outcome. It clears IsActive first and does all re-arming and refreshing in finally, so
        /// those steps run even if clearing the flag throws.
        /// </summary>
        private void FinalizeInstallationUpdateTask(Task task, object state)
        {
            var istaInstallationSession = state as IstaInstallationSession;
            try
            {
                if (istaInstallationSession != null)
                    istaInstallationSession.IsActive = false;

            }
            catch (Exception ex)
            {
                TricLogger.WarningException(nameof(IstaInstallationService) + "." + nameof(FinalizeInstallationUpdateTask), ex);
            }
            finally
            {
                //Re-Activate update scheduler
                this.ActivateUpdateScheduler();
                //Restart cyclic update check after successful update installation.
                if (this.IsIstaAlreadyInstalled)
                {
                    // The cyclic check restarts only when the registry still reports an installed
                    // application or tele-service, so after a full uninstall it stays off.
                    this.updateChecker.ActivateCyclicUpdateCheck();
                }

                // Refreshes the cached info and all derived flags from the registry, in the same
                // order the constructor uses.
                this.InstalledIstaSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();
                this.istaLauncherService.SetIstaUpdateAvailability($"No");
                this.IsUpdateAvailable = false;
                this.IsSwiDataInstalled = this.GetSwiInstallationStatus(this.InstalledIstaSoftwareInfo);
                this.EquivalentIstapVersion = this.istaRegistry.GetEquivalentIstapVersion();
                this.IsIstapVersionVisible = this.IsSwiDataInstalled && !String.IsNullOrEmpty(this.EquivalentIstapVersion);
                // A null state counts as no reboot.
                var rebootRequired = istaInstallationSession != null && istaInstallationSession.IsRebootRequired;
                // The test script runs, or is queued, before the user sees the completion notice.
                PerformScript(rebootRequired);
                this.installationProcessCallback.NotifyUserAboutInstallationUpdateProcessCompleted(istaInstallationSession);

                //Notify user about end of update process and to restart system (if required)
                if (rebootRequired)
                {
                    this.installationProcessCallback.NotifyUserAboutSystemReboot(true);

                }

                istaLauncherService.SetIstaUpdateAvailability($"No");
            }
        }

        /// <summary>
        /// Queries the update checker for packages installable over currentSoftwareInfo (null in
        /// repair mode) and wraps the result in a new IstaSoftware together with an SWI package
        /// type choice. doPreSelection picks that type without asking; otherwise the user chooses,
        /// and a cancel returns null. Throws MissingMetaDataException when nothing is installed and
        /// neither system packages nor a tele-service system package are offered.
        /// </summary>
        IIstaSoftware GetInstallableSoftware(IIstaSoftwareInfo currentSoftwareInfo, bool doPreSelection, bool installSwiData = false, bool onlyCheckForUpdates = false, IIstaVersion desiredVersion = null)
        {
            // Written to the checker before each query, so the flag from this call replaces any
            // earlier one.
            this.updateChecker.PackageAvailabilityChecker.ForceInstallSwiData = installSwiData;
            var availableSoftware = this.updateChecker.GetAvailableIstaSoftware(currentSoftwareInfo, this.istaLauncherService, desiredVersion);
            // Uses the cached installed info, not currentSoftwareInfo. A first installation with
            // no product or tele-service version fails here when neither kind of system package is
            // offered.
            if (this.InstalledIstaSoftwareInfo.ProductVersion == null && availableSoftware.SystemPackages.Count() == 0 && this.InstalledIstaSoftwareInfo.TeleServiceProductVersion == null && availableSoftware.TeleServiceSystemPackage == null)
            {
                var ex = availableSoftware.Info.ToString();
                TricLogger.Error($"{nameof(IstaInstallationService)}.{nameof(this.GetInstallableSoftware)}", "Missing Application Package by InitialInstallation. Could not install this packages {0}", ex);
                throw new MissingMetaDataException();
            }

            // Recomputed from the info passed in, so in repair mode it is false until the caller
            // refreshes it.
            this.IsSwiDataInstalled = this.GetSwiInstallationStatus(currentSoftwareInfo);
            // Becomes the SWI package type passed to IstaSoftware; it stays null when no choice
            // applies.
            PackageTypeBase? isProgDataInstalled = null;

            if (availableSoftware != null)
            {
                // True when any offered type has at least one package, or when SWI data is already
                // installed.
                this.ProgrammingDataAvailable = (availableSoftware?.SwiDataPackagesByPackageType != null && availableSoftware.SwiDataPackagesByPackageType.Any(keyValuePair => keyValuePair.Value.Any()) ) || this.IsSwiDataInstalled;
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(this.GetInstallableSoftware)}", "Programming data are available: {0}", this.ProgrammingDataAvailable);

                // Only logged here; an explicit SWI request overrides the registry setting.
                bool? swiRequired = installSwiData ? (bool?)true : this.istaRegistry.GetProgrammingEnabled();
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(this.GetInstallableSoftware)}", "SWI required: {0}", swiRequired);

                // preselect new packages in case of silent user interaction
                if (doPreSelection)
                {
                    // The installed type is kept only if that same type is offered again. The
                    // newest version's type of that type's offered list is then chosen.
                    if (this.isSwiDataInstalled && availableSoftware.SwiDataPackagesByPackageType != null && availableSoftware.SwiDataPackagesByPackageType.Any(keyValuePair => keyValuePair.Key == currentSoftwareInfo.SwiDataPackageTypeVersions.FirstOrDefault().Key))
                    {
                        // FirstOrDefault on the map would return a default pair when nothing
                        // matches, but the condition above has already ensured a match.
                        var swiListForPreSelection = availableSoftware.SwiDataPackagesByPackageType.FirstOrDefault(keyValuePair => keyValuePair.Key == currentSoftwareInfo.SwiDataPackageTypeVersions.FirstOrDefault().Key).Value;
                        isProgDataInstalled = swiListForPreSelection?.OrderByDescending(package => package.Version).FirstOrDefault()?.Type.Value;
                    }
                    else
                    {
                        // Without a match, or when no SWI data is installed, UnknownPackageType is
                        // passed instead of null.
                        isProgDataInstalled = PackageTypeBase.UnknownPackageType;
                    }
                }
                //not preselect in case of user interaction (result null aborts the process)
                else if (!onlyCheckForUpdates && availableSoftware.SwiDataPackagesByPackageType != null && availableSoftware.SwiDataPackagesByPackageType.Any())
                {
                    // The dialog receives all offered types and the first installed type, or null
                    // when nothing is installed.
                    isProgDataInstalled = this.installationProcessCallback.NotifyUserAboutDifferentProgrammingDataVersions(availableSoftware.SwiDataPackagesByPackageType, currentSoftwareInfo?.SwiDataPackageTypeVersions?.Keys.FirstOrDefault());
                    if (!isProgDataInstalled.HasValue)
                        return null; // user aborted the selection
                }
                // The constructor that takes the obsolete list is used only when obsolete packages
                // exist, so they are carried into the wrapped result.
                availableSoftware = availableSoftware.ObsoletePackages == null || !availableSoftware.ObsoletePackages.Any()
                    ? new IstaSoftware(availableSoftware, true, isProgDataInstalled)
                    : new IstaSoftware(availableSoftware.Packages, true, isProgDataInstalled, availableSoftware.ObsoletePackages);
            }

            return availableSoftware;
        }

        /// <summary>
        /// Uses the cached installed info without re-reading the registry, so the list can lag
        /// until the next refresh.
        /// </summary>
        public IEnumerable<IIstaVersion> GetInstallableSoftwareList()
        {
            IIstaSoftwareInfo currentSoftwareInfo = this.InstalledIstaSoftwareInfo;
            var availableSoftware = this.updateChecker.GetAvailableIstaSoftwareList(currentSoftwareInfo, this.istaLauncherService);
            return availableSoftware;
        }

        //check for new Version periodically
        private void UpdateCheckerOnUpdateCheckTimeReached(object sender, EventArgs e)
        {
            // Cyclic check handler: it looks for a newer launcher and for installable packages
            // without any dialogs, and only notifies; nothing is installed here. It only ever sets
            // IsUpdateAvailable to true, and a sender that is not an UpdateChecker leaves both
            // flags false.
            TricLogger.Info(
              $"{nameof(IstaInstallationService)}.{nameof(this.UpdateCheckerOnUpdateCheckTimeReached)}", "called.");
            try
            {
                bool newIstaLauncherVersionFound = false;
                bool newPackageFound = false;
                var cyclicUpdateCheck = sender as UpdateChecker;
                if (cyclicUpdateCheck != null)
                {
                    //Check for shared storage access before any update process starts
                    this.istaInstallationsRequirements.CheckSharedStorageAccess(true);

                    //Check for new ISTA launcher update.
                    Version istaLauncherVersion = GetIstaLauncherVersion();
                    newIstaLauncherVersionFound = cyclicUpdateCheck.GetAvailableIstaLauncherSoftware(istaLauncherVersion) != null;

                    IIstaSoftwareInfo currentSoftwareInfo = this.istaRegistry.GetIstaSoftwareInfo();
                    // Preselection is on, so no SWI data choice dialog can appear during a
                    // background check.
                    IIstaSoftware availableSoftware = this.GetInstallableSoftware(currentSoftwareInfo, true);

                    newPackageFound = availableSoftware != null && availableSoftware.Packages.Any();
                }

                if (newIstaLauncherVersionFound || newPackageFound)
                {
                    // Update available...
                    this.IsUpdateAvailable = true;
                    this.installationProcessCallback.NotifyUserAboutNewSoftware(newIstaLauncherVersionFound, newPackageFound);
                    this.istaLauncherService?.SetIstaUpdateAvailability($"Yes");
                }
            }
            catch (Exception ex)
            {
                this.installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(ex));
            }
        }

        /// <summary>
        /// Scheduled launcher update: it runs silently and exits the process with code 0 once the
        /// setup has been started.
        /// </summary>
        private void UpdateSchedulerOnIstaLauncherUpdateTimeReached(object sender, EventArgs e)
        {
            TricLogger.Info(
                $"{nameof(IstaInstallationService)}.{nameof(this.UpdateSchedulerOnIstaLauncherUpdateTimeReached)}", "called.");
            try
            {
                //Check for shared storage access before any update process starts
                this.istaInstallationsRequirements.CheckSharedStorageAccess(true);

                //Check and perform an update of ISTA launcher (if required)
                bool updateIsNecessary;
                if (this.TryUpdateIstaLauncherIfNecessary(true, out updateIsNecessary))
                {
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                this.installationProcessCallback.NotifyUserAboutExceptionOccurred(new AggregateException(ex));
            }
        }

        private void UpdateSchedulerOnUpdateTimeReached(object sender, EventArgs e)
        {
            // Scheduled full update: silent, with no repair, no launcher check and no forced SWI
            // install.
            TricLogger.Info(
                $"{nameof(IstaInstallationService)}.{nameof(this.UpdateSchedulerOnUpdateTimeReached)}", "called.");
            // Try to start installation update process
            var ret = StartInstallationUpdateProcess(true, false, false, false, false, false);
            // A false Item1 means no session was started, so the scheduler is re-activated here.
            // On success, FinalizeInstallationUpdateTask re-activates it instead.
            if (!ret.Item1)
            {
                this.ActivateUpdateScheduler();
            }
        }

        /// <summary>
        /// True when CompareTo on the installed product version returns a positive value against
        /// the offered one. With no installed version the result is false.
        /// </summary>
        private bool IsDowngradePackageAvailable(IIstaSoftwareInfo availableSoftwareInfo)
        {
            IIstaVersion currentProductVersion = this.InstalledIstaSoftwareInfo.ProductVersion;
            IIstaVersion availableProductVersion = availableSoftwareInfo.ProductVersion;

            if (IsNewer(currentProductVersion, availableProductVersion))
            {
                TricLogger.Info($"{nameof(IstaInstallationService)}.DowngradeAvailable",
                    $"The installed ISTA product Version {currentProductVersion} is Newer than the available product version {availableProductVersion}. The application can not be downgraded" );
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null current version means nothing is installed, and it never counts as newer.
        /// </summary>
        private bool IsNewer(IComparable<IIstaVersion> current, IIstaVersion available)
        {
            return current != null && (current.CompareTo(available) > 0);
        }

        /// <summary>
        /// True when the info lists at least one SWI package type.
        /// </summary>
        private bool GetSwiInstallationStatus(IIstaSoftwareInfo currentSoftwareInfo)
        {
            var swiDataList = GetAvailableSwiDataPackageTypes(currentSoftwareInfo);
            return swiDataList != null && swiDataList.Any();
        }

        /// <summary>
        /// Returns the recorded SWI package types. A null info, a null map or an empty map gives an
        /// empty list rather than null.
        /// </summary>
        private List<PackageTypeBase> GetAvailableSwiDataPackageTypes(IIstaSoftwareInfo softwareInfo)
        {
            if (softwareInfo?.SwiDataPackageTypeVersions == null)
            {
                return new List<PackageTypeBase>();
            }

            if (softwareInfo.SwiDataPackageTypeVersions.Any())
            {
                return softwareInfo.SwiDataPackageTypeVersions.Keys.ToList();
            }

            return new List<PackageTypeBase>();
        }

        /// <summary>
        /// Getter for the latest software version installed
        /// </summary>
        private string GetLastestSwiDataVersionFromSoftwareInfo(IIstaSoftwareInfo softwareInfo,
            PackageTypeBase packageType)
        {
            // Formats the type followed by its versions in brackets; for example, a type with
            // versions 1 and 2 becomes that type, a colon and [1, 2]. An unknown type or a null
            // map gives an empty string, and softwareInfo itself must not be null.
            if (softwareInfo.SwiDataPackageTypeVersions != null && softwareInfo.SwiDataPackageTypeVersions.ContainsKey(packageType) )
            {
                return packageType + ": [" + string.Join(", ", softwareInfo.SwiDataPackageTypeVersions[packageType]) + "]";
            }
            return "";
        }

        /// <summary>
        /// Checks the global mutex that Windows Installer holds while an installation is running.
        /// OpenExisting throws when the mutex does not exist, and any exception, including denied
        /// access, is taken as no installation in progress. The using block releases the opened
        /// handle at once.
        /// </summary>
        bool IsMsiInstallationInProgress()
        {
            try
            {
                using (Mutex.OpenExisting(@"Global\_MSIExecute"))
                {
                    TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(this.IsMsiInstallationInProgress)}",
                        "Another MSI installation is in progress. ISTA installation cannot start.");
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Notification is optional so that silent callers can check without showing anything.
        /// </summary>
        bool CheckOngoingMsiInstallations(bool notifyUser)
        {
            bool isInstallationInProgress = IsMsiInstallationInProgress();
            if (isInstallationInProgress && notifyUser)
            {
                installationProcessCallback.NotifyUserAboutRunningMsiInstallation();
            }
            return isInstallationInProgress;
        }

        /// <summary>
        /// In test mode with an existing script file, a required reboot stores the path in the
        /// registry for a later start; otherwise the script starts now.
        /// </summary>
        private void PerformScript(bool rebootRequired)
        {
            string testScriptPath = istaRegistry.GetTestScriptPath();
            if (CheckPreconditions(testScriptPath))
            {
                if (rebootRequired)
                    RunScriptProcessAfterReboot(testScriptPath);
                else
                    RunScriptProcess(testScriptPath);
            }
        }

        /// <summary>
        /// Test mode is checked first, so the file check and its warning happen only in test mode.
        /// </summary>
        private bool CheckPreconditions(string scriptPath)
        {
            return IsTestMode() && IsFileExist(scriptPath);
        }

        private bool IsTestMode()
        {
            if (istaRegistry.IsTestMode())
            {
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(IsTestMode)}", "ISTA Test Mode.");
                return true;
            }
            return false;
        }

        private bool IsFileExist(string path)
        {
            if (!File.Exists(path))
            {
                TricLogger.Warning($"{nameof(IstaInstallationService)}.{nameof(IsFileExist)}",
                    $"Script test path does not exist: '{path}'");
                return false;
            }
            return true;
        }

        private void RunScriptProcessAfterReboot(string scriptPath)
        {
            TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(RunScriptProcessAfterReboot)}",
                $"Write execution of '{scriptPath}' to registry. Test Script will start after system reboot.");
            istaRegistry.SetTestScriptPath(scriptPath);
        }

        /// <summary>
        /// Starts the script hidden and without the shell, and neither waits for nor keeps the
        /// process. Start failures are logged as warnings.
        /// </summary>
        private static void RunScriptProcess(string scriptPath)
        {
            try
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.FileName = scriptPath;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.UseShellExecute = false; //To make the Process run hidden together with the RedirectStandard true's
                processStartInfo.RedirectStandardInput = false; //No termination possible from asynchronous operation
                processStartInfo.RedirectStandardOutput = false; //No logging for stdout possible from asynchronous operation
                processStartInfo.RedirectStandardError = true; //Only logging for stderr possible from asynchronous operation
                processStartInfo.CreateNoWindow = true;
                TricLogger.Info($"{nameof(IstaInstallationService)}.{nameof(RunScriptProcess)}",
                    $"Start Process with Test Script: '{scriptPath}'");
                Process.Start(processStartInfo);
            }
            catch (Exception ex)
            {
                TricLogger.WarningException($"{nameof(IstaInstallationService)}.{nameof(RunScriptProcess)} execution failed", ex);
            }
        }

        #endregion
    }
}

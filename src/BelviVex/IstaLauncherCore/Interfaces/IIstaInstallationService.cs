/*
 * Entry point the launcher UI works through to install, update, repair and remove the software and
 * its data. It exposes the installed state, the current session, the scheduler and update-service
 * settings, and beta-test settings. Consumers can observe its properties through PropertyChanged.
 * It must be disposed when no longer needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaInstallationService : INotifyPropertyChanged, IDisposable
    {
        IIstaSoftwareInfo InstalledIstaSoftwareInfo { get; }

        bool IsIstaAlreadyInstalled { get; }

        /// <summary>
        /// Read this flag to see whether an update is available, as the last update check left it.
        /// </summary>
        bool IsUpdateAvailable { get; }

        IIstaInstallationSession IstaInstallationSession { get; }

        IUpdateScheduler UpdateScheduler { get; }

        IUpdateService UpdateService { get; }

        bool IsIstapVersionVisible { get; }

        string EquivalentIstapVersion { get; }

        bool IsSwiDataInstalled { get; }

        bool ProgrammingDataAvailable { get; }

        IBetaTestSettings BetaTestSettings { get; }

        void StartUpdateChecker();

        void ClearCurrentSession();

        /// <summary>
        /// All parameters are optional, so calls name only the switches they change.
        /// versionToInstall left null lets the implementation pick the target. The result pairs a
        /// bool with an int.
        /// </summary>
        System.Tuple<bool, int> StartInstallationUpdateProcess(
            bool silentMode = false,
            bool repairMode = false,
            bool checkForIstaLauncherUpdates = false,
            bool installSwiData = false,
            bool onlyCheckForUpdates = false, 
            bool quitForUpdateDelayed = false,
            IIstaVersion versionToInstall = null);

        void RemoveInlineData();

        /// <summary>
        /// The versions returned here can be passed back as versionToInstall.
        /// </summary>
        IEnumerable<IIstaVersion> GetInstallableSoftwareList();

        void RemoveSwiData();

        void UninstallIsta();

        /// <summary>
        /// doneByUser defaults to false, which distinguishes automatic saves from ones the user
        /// asked for.
        /// </summary>
        void SaveUpdateSchedulerSettings(bool doneByUser = false);

        void RegisterURL(string urlStr);
    }
}

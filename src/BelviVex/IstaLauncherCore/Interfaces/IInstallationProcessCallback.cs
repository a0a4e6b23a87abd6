/*
 * Interaction hooks the installation logic uses to ask the user for decisions and to report
 * events. An implementation is handed to IIstaLauncherObjFactory.CreateInstallationService.
 * Members returning bool or a nullable value carry the user's answer back into the running
 * process. The void members only inform the user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IInstallationProcessCallback
    {
        /// <summary>
        /// Returns two strings that together form the credentials for shared storage.
        /// </summary>
        Tuple<string, string> RequestUserCredentialsForSharedStorage();

        bool GetUserDecisionAboutInstallingNewSoftware(IIstaSoftwareInfo targetIstaSoftware);

        bool GetUserDecisionAboutUninstallingIsta();

        void NotifyUserAboutExceptionOccurred(AggregateException aggregateException);

        void NotifyUserAboutInstallationUpdateProcessCompleted(IIstaInstallationSession session);

        /// <summary>
        /// Defaults to true when the caller does not pass a value.
        /// </summary>
        void NotifyUserAboutSystemReboot(bool restart = true);

        bool NotifyUserAboutIstaLauncherUpdate();

        /// <summary>
        /// The two flags tell the implementation which of the two kinds of update is available, so
        /// both can be reported in one notification.
        /// </summary>
        void NotifyUserAboutNewSoftware(
            bool isNewIstaLauncherAvailable,
            bool isNewIstaSoftwareAvailable);

        bool NotifyUserAboutRunningIstaInstance();

        void NotifyUserAboutSoftwareIsUpToDate();

        /// <summary>
        /// The result decides whether processing continues after the given path could not be
        /// accessed.
        /// </summary>
        bool ContinueAfterErrorAccessingFile(string filePath);

        /// <summary>
        /// Blocks behind a modal dialog until the task ends. The title key is optional here.
        /// </summary>
        void ShowModalProgressDialogUntilTaskTermination(
            Task task,
            string titleLocalizationKey = null);

        /// <summary>
        /// Overload for an installation task; unlike the Task overload, the title key must be
        /// passed.
        /// </summary>
        void ShowModalProgressDialogUntilTaskTermination(
            IIstaInstallationTask task,
            string titleLocalizationKey);

        void NotifyUserAboutNewUpdateInstallation();

        void NotifyUserAboutRemovedSwiData();

        void NotifyUserAboutErroWhileRemovingSwiData();

        void NotifyUserAboutObsoletePackages(IEnumerable<string> obsoletePackageNames);

        /// <summary>
        /// Each flag present maps to an int array of values attached to that requirement. isSdp
        /// defaults to false.
        /// </summary>
        void NotifyUserAboutUnsupportedDevice(Dictionary<InsufficientSystemRequirement, int[]> insufficientReq, bool isSdp = false);

        void NotifyUserAboutUnsupportedDeviceForISTA4(Dictionary<InsufficientSystemRequirement, int[]> insufficientReq);

        /// <summary>
        /// The nullable result allows a third answer besides yes and no.
        /// </summary>
        bool? NotifyUserAboutBetaTestParticipation();

        void NotifyUserAboutUnsupportedDowngrade(string actualInstallation, string availableInstallation);

        void NotifyUserAboutInconsistentSwiData(List<string> swiDataPackageNames);

        void NotifyUserAboutRunningMsiInstallation();

        void NotifyUserAboutSleepModeInCaseOfAutomaticUpdate();

        /// <summary>
        /// Receives the SWI data packages grouped by type, plus the type currently in focus, which
        /// may be null. Returns the chosen type, or null.
        /// </summary>
        PackageTypeBase? NotifyUserAboutDifferentProgrammingDataVersions(IDictionary<PackageTypeBase, List<IIstaPackage>> swiDataPackages, PackageTypeBase? packageType);
    }
}

/*
 * Write access to stored launcher state: versions, schedule, credentials, feature switches, the
 * uninstallable package lists and a queued SWI version string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    internal interface IIstaRegistryInternal
    {
        void SetAutoUpdateEnabled(bool value);

        void SetUpdateServiceEnabled(bool value);

        void SetGlobalDiagDataVersion(IIstaVersion version);

        void SetProgrammingEnabled(bool value);

        void SetPsdzDataPath(string value);

        void SetSharedStoragePassword(string password);

        void SetSharedStorageUser(string user);

        void SetSwiDataVersion(IIstaVersion version);
        
        void SetSwiDataMRVersion(IIstaVersion version);

        /// <summary>
        /// Takes a set, so each weekday is stored once.
        /// </summary>
        void SetUpdateDays(ISet<DayOfWeek> updateDays);

        void SetUpdateHour(int updateHour);

        void SetUpdateMinute(int updateMinute);

        void StorePackageVersion(IIstaPackage package);

        void SetEquivalentIstapVersion(string value);

        /// <summary>
        /// Removal is scoped to a single package type.
        /// </summary>
        void DeleteProgrammingEnabled(PackageTypeBase packageType);

        void RemoveLocalizedPackageVersion(IEnumerable<CultureInfo> cultureInfos);

        void SetBetaTestEnabled(bool value);

        void SetIstaUpdateAvailability(string updateValue);

        /// <summary>
        /// Receives two separate name lists, so packages that are not available and ones that are
        /// not published are recorded apart.
        /// </summary>
        void SetUninstallablePackagesInRegistry(
            List<string> notAvailablePackageNames,
            List<string> notPublishedPackageNames);
        
        void SetLogisticBaseVersion(IIstaVersion version);
        
        void SetTeleServiceVersion(IIstaVersion version);
        
        void SetExecutionBreakVersion(IIstaVersion version);
        /// <summary>
        /// Read and write pair for one string value holding the SWI version queue.
        /// </summary>
        string GetSWIVersionQueue();

	    void SetSWIVersionQueue(string swiVersion);
	    }
}

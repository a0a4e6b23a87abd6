/*
 * Read access to stored launcher state: installed component versions, locations and paths,
 * shared-storage credentials, update schedule and feature switches. The matching setters live in
 * IIstaRegistryInternal.
 */
using System;
using System.Collections.Generic;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    internal interface IIstaRegistry : IIstaRegistryBase
    {
        string GetDownloadLocation();

        IIstaVersion GetGlobalDiagDataVersion();

        IIstaVersion GetIcomFirmwareVersion();

        IIstaVersion GetIcomNextFirmwareVersion();

        IIstaVersion GetIstaApplicationVersion();

        string GetIstaPackagePath();

        IIstaSoftwareInfo GetIstaSoftwareInfo();

        /// <summary>
        /// Returns local diagnostic data versions keyed by culture rather than a single version.
        /// </summary>
        ILocalizedIstaVersions GetLocalDiagDataVersions();

        string GetSharedStoragePassword();

        string GetSharedStorageUser();

        IIstaVersion GetSwiDataVersion();

        /// <summary>
        /// A set, so each weekday appears at most once.
        /// </summary>
        ISet<DayOfWeek> GetUpdateDays();

        /// <summary>
        /// The caller supplies the value to use when no hour is stored; GetUpdateMinute works the
        /// same way.
        /// </summary>
        int GetUpdateHour(int defaultValue);

        int GetUpdateMinute(int defaultValue);

        bool IsAutoUpdateEnabled();

        bool IsUpdateServiceEnabled();

        bool IsInternalLocationUser();

        string GetEquivalentIstapVersion();

        string GetTestScriptPath();

        void SetTestScriptPath(string path);

        bool IsBetaTestEnabled();

        bool IsTestMode();

        IIstaVersion GetSwiDataMRVersion();

        IIstaVersion GetSwiDataRSUVersion();

        IIstaVersion GetLogisticBaseVersion();

        IIstaVersion GetTeleServiceVersion();

        bool IsSysCheckRequired();
    }
}

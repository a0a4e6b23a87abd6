/*
 * Stores launcher settings and installed package versions as values under HKEY_LOCAL_MACHINE
 * subkeys, using node paths supplied by IstaRegistryBase. Public setters turn values into strings
 * with the invariant culture and pass them to SetValue, which opens or creates the subkey, writes
 * the value and closes the key. Removals go through DeleteRegistryKeyName, which does nothing if
 * the subkey or value is missing. StorePackageVersion picks the value name for a package's version
 * from its type. SetSWIVersionQueue keeps a comma-separated history of SWI versions, trimming it
 * to the newest 20 entries before each append.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    // FaultVerifier:SUPPRESS:OFF
    // Ignoring the problem of too many classes
    internal class IstaRegistryInternal : IstaRegistryBase, IIstaRegistryInternal
    {
        #region Members

        /// <summary>
        /// Value name of the rolling SWI version history, read by GetSWIVersionQueue and rewritten
        /// by SetSWIVersionQueue.
        /// </summary>
        protected const string SWIVersionQueue_RegistryKeyName = "SWIVersionQueue";

        #endregion
        #region Methods

        public void SetAutoUpdateEnabled(bool value)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.AutoUpdateEnabled", value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetUpdateServiceEnabled(bool value)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateService", value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Like the other version setters that go through SetIstaVersion, a null version leaves the
        /// stored value untouched instead of clearing it.
        /// </summary>
        public void SetGlobalDiagDataVersion(IIstaVersion version)
        {
            SetIstaVersion("DataVersion", version);
        }

        public void SetProgrammingEnabled(bool value)
        {
            SetValue(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.Programming.Enabled", value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetPsdzDataPath(string value)
        {
            SetValue(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.Programming.PsdzDataPath", value);
        }

        public void SetSharedStoragePassword(string password)
        {
            // SetValue masks this value as "***" in its debug log because the name ends in
            // ".Password".
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.SharedStorage.Password", password);
        }

        public void SetSharedStorageUser(string user)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.SharedStorage.User", user);
        }

        public void SetSwiDataVersion(IIstaVersion version)
        {
            SetIstaVersion("SWIData", version);
        }

        public void SetSwiDataMRVersion(IIstaVersion version)
        {
            SetIstaVersion("SWIDataUX", version);
        }

        public void SetLogisticBaseVersion(IIstaVersion version)
        {
            SetIstaVersion("LogisticBaseVersion", version);
        }

        public void SetTeleServiceVersion(IIstaVersion version)
        {
            // The one version setter that overrides the default node, writing to
            // IstaTSNextRegistryTreeNode instead.
            SetIstaVersion("TeleService.ProductVersion", version, IstaTSNextRegistryTreeNode);
        }

        public void SetExecutionBreakVersion(IIstaVersion version)
        {
            // The version object goes straight to SetValue, and RegistryKey.SetValue stores an
            // object of an unrecognised type as a string using its ToString result.
            SetValue(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.ExecutionBreak.Version", version);
        }

        public void SetUpdateDays(ISet<DayOfWeek> dayOfWeek)
        {
            // Example: a set holding Monday and Friday is written as "Monday,Friday", in the set's
            // enumeration order.
            string value = null;

            if (dayOfWeek != null)
            {
                // A null set removes the value, while an empty set writes an empty string, so
                // the two are stored differently.
                value = dayOfWeek.Any() ? string.Join(",", dayOfWeek.Select(day => day.ToString())) : string.Empty;
            }
            else
            {
                DeleteRegistryKeyName(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateDays");
                return;
            }

            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateDays", value);
        }

        public void SetUpdateHour(int updateHour)
        {
            // No range check happens here; the hour is written as given, for example 7 becomes
            // "7".
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateHour", updateHour.ToString(CultureInfo.InvariantCulture));
        }

        public void SetUpdateMinute(int updateMinute)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateMinute", updateMinute.ToString(CultureInfo.InvariantCulture));
        }

        public void SetBetaTestEnabled(bool value)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UseVerificationPackages", value.ToString(CultureInfo.InvariantCulture));
        }

        public void SetUninstallablePackagesInRegistry(List<string> notAvailablePackageNames, List<string> notPublishedPackageNames)
        {
            // A null or empty list writes an empty string rather than deleting the value; for
            // example ["A", "B"] is stored as "A,B".
            SetValue(IstaRegistryTreeNode, "PackagesNotAvailable", (notAvailablePackageNames != null) && (notAvailablePackageNames.Count > 0) ? string.Join(",", notAvailablePackageNames) : string.Empty);
            SetValue(IstaRegistryTreeNode, "PackagesNotPublished", (notPublishedPackageNames != null) && (notPublishedPackageNames.Count > 0) ? string.Join(",", notPublishedPackageNames) : string.Empty);
        }
        public void SetIstaUpdateAvailability(string updateValue)
        {
            SetValue(IstaRegistryTreeNode, "IstaUpdateAvailable", updateValue);
        }
        /// <summary>
        /// A null package is ignored, and package types without a case leave the registry
        /// unchanged.
        /// </summary>
        public void StorePackageVersion(IIstaPackage package)
        {
            if (package == null)
            {
                return;
            }

            var version = package.Version;

            switch (package.Type.Value)
            {
                case PackageTypeBase.DiagnoseData:
                case PackageTypeBase.DiagnoseDataDelta:
                    SetGlobalDiagDataVersion(version);
                    break;
                case PackageTypeBase.DiagnoseLocalizedData:
                case PackageTypeBase.DiagnoseLocalizedDataDelta:
                    // Writes one value per culture, for example "DataVersion_de-DE" for German
                    // (Germany); a null culture list writes nothing.
                    SetLocalDiagDataVersion(package.CultureInfos, version);
                    break;
                case PackageTypeBase.SwiData:
                case PackageTypeBase.SwiDataDelta:
                    SetSwiDataVersion(version);
                    break;
                case PackageTypeBase.SwiDataMR:
                    SetSwiDataMRVersion(version);
                    break;
                case PackageTypeBase.LogisticBase:
                    SetLogisticBaseVersion(version);
                    break;
                case PackageTypeBase.SystemTs:
                    SetTeleServiceVersion(version);
                    break;
                case PackageTypeBase.InlinePackage:
                    // Inline packages are routed by their inline type to the private overload
                    // below.
                    StorePackageVersion(package.Type.InlineType, version);
                    break;
                case PackageTypeBase.IcomFirmware:
                case PackageTypeBase.IcomFirmwareNext:
                case PackageTypeBase.SystemPatch:
                case PackageTypeBase.System:
                case PackageTypeBase.Meta:
                case PackageTypeBase.SwiDataRSU:
                default:
                    break;
            }
        }

        /// <summary>
        /// Only ExecutionBreak inline packages record a version; a null or any other inline type is
        /// ignored.
        /// </summary>
        private void StorePackageVersion(InlinePackageType? inlineType, IIstaVersion version)
        {
            switch (inlineType)
            {
                case InlinePackageType.ExecutionBreak:
                    SetExecutionBreakVersion(version);
                    break;
                default:
                    break;
            }
        }

        public void SetEquivalentIstapVersion(string value)
        {
            SetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.EquivalentIstapVersion", value);
        }

        /// <summary>
        /// Always removes Programming.Enabled first, then removes the version value that belongs to
        /// the given SWI package type. For SwiDataRSU it also removes LightModeActive.
        /// </summary>
        public void DeleteProgrammingEnabled(PackageTypeBase packageType)
        {
            DeleteRegistryKeyName(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.Programming.Enabled");

            // This default also covers every package type not listed below, so any other type
            // removes "SWIData".
            var registryKeyName = "SWIData";

            switch (packageType)
            {
                case PackageTypeBase.SwiData:
                    registryKeyName = "SWIData";
                    break;
                case PackageTypeBase.SwiDataMR:
                    registryKeyName = "SWIDataUX";
                    break;
                case PackageTypeBase.SwiDataRSU:
                    registryKeyName = "SWIDataRSU";
                    DeleteRegistryKeyName(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.CoreFramework.LightModeActive");
                    break;
            }

            DeleteRegistryKeyName(IstaRegistryTreeNode, registryKeyName);
        }
        public void RemoveLocalizedPackageVersion(IEnumerable<CultureInfo> cultureInfos)
        {
            if (cultureInfos == null)
            {
                return;
            }

            foreach (var cultureInfo in cultureInfos)
            {
                RemoveLocalDiagDataVersion(cultureInfo);
            }
        }

        public string GetSWIVersionQueue()
        {
            // Passes string.Empty as the fallback to the base class's GetValue and converts
            // whatever comes back with ToString.
            return GetValue(IstaRegistryTreeNode, SWIVersionQueue_RegistryKeyName, string.Empty).ToString();
        }

        public void SetSWIVersionQueue(string swiVersion)
        {
            // Trimming happens before the append, so after a write the history can hold 21
            // entries. Example: 25 stored entries are cut to the newest 20, then the new version
            // makes 21. Each entry is followed by ", ".
            string swiVersionQueue = KeepLast20SwiVersions(GetSWIVersionQueue());

            swiVersionQueue += swiVersion + ", ";

            try
            {
                // Only a failed registry write is caught and logged as a warning; an exception
                // while reading the current queue still reaches the caller.
                SetValue(IstaRegistryTreeNode, SWIVersionQueue_RegistryKeyName, swiVersionQueue);
            }
            catch (Exception e)
            {
                TricLogger.Warning(nameof(IstaRegistryInternal) + "." + nameof(SetSWIVersionQueue),
                    " Error while trying to updated value of SWIDataVersionQueue: {0}", e.Message);
            }
        }

        private string KeepLast20SwiVersions(string swiVersionQueue)
        {
            // Removing spaces and then empty items keeps the trailing ", " from counting as an
            // entry; for example "a, b, " yields ["a", "b"].
            var swiVersionList = swiVersionQueue.Replace(" ", "").Split(',').ToList();
            swiVersionList.RemoveAll(version => version == "");
            if (swiVersionList.Count() <= 20)
            {
                // At 20 or fewer entries the original string is returned unchanged, with its
                // spacing intact.
                return swiVersionQueue;
            }

            string latestVersions = "";

            // Reverse, take 20, reverse keeps the newest 20 in their original order; for example
            // v1..v23 becomes v4..v23.
            swiVersionList.Reverse();
            swiVersionList = swiVersionList.Take(20).ToList();
            swiVersionList.Reverse();
            // Rebuilds the string with ", " after each entry, matching the format used when a new
            // version is appended.
            swiVersionList.ForEach(version => latestVersions = latestVersions + version + ", ");

            return latestVersions;
        }

        /// <summary>
        /// Skips a null version entirely and uses IstaRegistryTreeNode when no node is given.
        /// </summary>
        private static void SetIstaVersion(string registryKeyName, IIstaVersion version, string registryTreeNode = null)
        {
            if (version != null)
            {
                SetValue(registryTreeNode ?? IstaRegistryTreeNode, registryKeyName, version.ToString());
            }
        }

        private static void SetLocalDiagDataVersion(CultureInfo cultureInfo, IIstaVersion version)
        {
            // The value name combines the culture's Name with the invariant culture, so the same
            // culture always maps to the same value, for example "DataVersion_fr-FR".
            SetIstaVersion(string.Format(CultureInfo.InvariantCulture, "DataVersion_{0}", cultureInfo.Name), version);
        }

        private static void SetLocalDiagDataVersion(IEnumerable<CultureInfo> cultureInfos, IIstaVersion version)
        {
            if (cultureInfos == null)
            {
                return;
            }

            foreach (var cultureInfo in cultureInfos)
            {
                SetLocalDiagDataVersion(cultureInfo, version);
            }
        }

        private static void SetValue(string registryTreeNode, string registryKeyName, object value)
        {
            // The check is ordinal and case-sensitive, so only names ending exactly in ".Password"
            // are masked in the log.
            var loggedValue = registryKeyName != null && registryKeyName.EndsWith(".Password", StringComparison.Ordinal) ? "***" : value;
            TricLogger.Debug("IstaRegistryInternal.SetValue()", $"Node: '{registryTreeNode}', Key: '{registryKeyName}', Value: '{loggedValue}'.");

            // CreateSubKey opens the node for writing and creates it if it is missing, so writes
            // also work on a fresh machine when the process can write to HKEY_LOCAL_MACHINE.
            var registryKey = Registry.LocalMachine.CreateSubKey(registryTreeNode);

            if (registryKey != null) // Can me null if the registry has not been set correctly.
            {
                registryKey.SetValue(registryKeyName, value);
                registryKey.Close();
            }
        }

        private static void DeleteRegistryKeyName(string registryTreeNode, string registryKeyName)
        {
            TricLogger.Debug("IstaRegistryInternal.DeleteRegistryKeyName()", $"Node: '{registryTreeNode}', Key: '{registryKeyName}'.");

            // OpenSubKey returns null for a missing node, and throwOnMissingValue set to false
            // makes deleting an absent value a no-op. Together these make removals idempotent.
            var registryKey = Registry.LocalMachine.OpenSubKey(registryTreeNode, writable: true);

            if (registryKey != null) // Can me null if the registry has not been set correctly.
            {
                registryKey.DeleteValue(registryKeyName, throwOnMissingValue: false);
                registryKey.Close();
            }
        }

        private static void RemoveLocalDiagDataVersion(CultureInfo cultureInfo)
        {
            // Builds the same name as SetLocalDiagDataVersion, so this removes exactly the value
            // that method wrote for the culture.
            var registryKeyName = string.Format(CultureInfo.InvariantCulture, "DataVersion_{0}", cultureInfo.Name);

            DeleteRegistryKeyName(IstaRegistryTreeNode, registryKeyName);
        }

        #endregion
    };
    // FaultVerifier:SUPPRESS:ON
}

/*
 * Reads launcher and ISTA settings from the registry and app config, mostly through the inherited
 * GetValue. Version strings become IstaVersion objects, or null when the value is absent or empty,
 * and GetIstaSoftwareInfo gathers them into one object. Flags, numbers and weekday lists are
 * stored as strings and parsed with defaults. Download and package paths come from app settings,
 * with a temp directory as the fallback.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class IstaRegistry : IstaRegistryBase, IIstaRegistry
    {
        #region public methods

        /// <summary>
        /// The SharedStoragePath app setting wins when it is non-empty, so "D:\share" gives
        /// "D:\share\Downloads"; otherwise "Downloads" is appended to GetTempPath.
        /// </summary>
        public string GetDownloadLocation()
        {
            string strSharedStoragePath = ConfigurationManager.AppSettings.Get("SharedStoragePath");
            return string.IsNullOrEmpty(strSharedStoragePath) ? Path.Combine(GetTempPath(), "Downloads") : Path.Combine(strSharedStoragePath, "Downloads");
        }

        public IIstaVersion GetGlobalDiagDataVersion()
        {
            return GetIstaVersion("DataVersion");
        }

        public IIstaVersion GetIcomFirmwareVersion()
        {
            var versionString = GetValue(RheingoldRegistryTreeNode, "Icom.Package.Version") as string;
            // Hyphens become dots before parsing, so "1-2-3" is read as "1.2.3". A value that is
            // missing, whitespace-only or not a string gives null.
            return !string.IsNullOrWhiteSpace(versionString) ? new IstaVersion(versionString.Replace("-", ".")) : null;
        }

        public IIstaVersion GetIcomNextFirmwareVersion()
        {
            var versionString = GetValue(RheingoldRegistryTreeNode, "IcomNext.Package.Version") as string;
            return !string.IsNullOrWhiteSpace(versionString) ? new IstaVersion(versionString.Replace("-", ".")) : null;
        }

        public IIstaVersion GetIstaApplicationVersion()
        {
            return GetIstaVersion("ProductVersion");
        }

        public string GetIstaPackagePath()
        {
            // Follows the same pattern as GetDownloadLocation, using the TempInstallDirectory app
            // setting and the "Temp" subfolder.
            string strTempInstallDirectory = ConfigurationManager.AppSettings.Get("TempInstallDirectory");
            return string.IsNullOrEmpty(strTempInstallDirectory) ? Path.Combine(GetTempPath(), "Temp") : Path.Combine(strTempInstallDirectory, "Temp");
        }



        public IIstaSoftwareInfo GetIstaSoftwareInfo()
        {
            var istaVersion = GetIstaApplicationVersion();
            var globalDiagDataVersion = GetGlobalDiagDataVersion();
            var icomFirmwareVersion = GetIcomFirmwareVersion();
            var icomNextFirmwareVersion = GetIcomNextFirmwareVersion();
            var localDiagDataVersions = GetLocalDiagDataVersions();
            var logisticBaseVersion = GetLogisticBaseVersion();
            var teleServiceVersion = GetTeleServiceVersion();
            var executionBreakVersion = GetExecutionBreakVersion();
            // Only the SWI variants that are present get a key, each with a one-element list, so
            // the dictionary is empty when none is set. The ISTA and global data versions are
            // passed as one-element arrays, or as null.
            var swiVersions = new Dictionary<PackageTypeBase, List<IIstaVersion>>();
            var swiDataVersion = GetSwiDataVersion();
            var swiMrVersion = GetSwiDataMRVersion();
            var swiRsuVersion = GetSwiDataRSUVersion();
            if (swiDataVersion != null) swiVersions.Add(PackageTypeBase.SwiData, new List<IIstaVersion> { swiDataVersion });
            if (swiMrVersion != null) swiVersions.Add(PackageTypeBase.SwiDataMR, new List<IIstaVersion> { swiMrVersion });
            if (swiRsuVersion != null) swiVersions.Add(PackageTypeBase.SwiDataRSU, new List<IIstaVersion> { swiRsuVersion });

            return new IstaSoftwareInfo(istaVersion != null ? new[] { istaVersion } : null,
                                        globalDiagDataVersion != null ? new[] { globalDiagDataVersion } : null,
                                        swiVersions, localDiagDataVersions,
                                        icomFirmwareVersion, icomNextFirmwareVersion, logisticBaseVersion, teleServiceVersion, executionBreakVersion
            );

        }

        /// <summary>
        /// Collects one version per culture from the value names under IstaRegistryTreeNode in
        /// LocalMachine. A missing key gives an empty result.
        /// </summary>
        public ILocalizedIstaVersions GetLocalDiagDataVersions()
        {
            var result = new LocalizedIstaVersions();
            var keySoftware = Registry.LocalMachine.OpenSubKey(IstaRegistryTreeNode);
            if (keySoftware == null) return result;
            // A name such as "DataVersion_de-DE" matches, and the named group then yields "de-DE".
            foreach (var dataVersionKey in keySoftware.GetValueNames().Where(valueName => !string.IsNullOrEmpty(valueName) && Regex.IsMatch(valueName.Trim(), "^DataVersion_(?<cultureName>.+)$", RegexOptions.CultureInvariant)))
            {
                var version = GetIstaVersion(dataVersionKey);
                // A matching name whose value is empty or not a string is skipped, not added as a
                // null entry.
                if (version == null) continue;
                var cultureName = Regex.Match(dataVersionKey, "^DataVersion_(?<cultureName>.+)$").Groups["cultureName"].Value;
                // A culture name that .NET does not know makes this constructor throw, which ends
                // the whole method.
                var culture = new CultureInfo(cultureName);
                result.Add(culture, version);
            }
            keySoftware.Close();
            result.Sort();
            return result;
        }

        public string GetSharedStoragePassword()
        {
            return GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.SharedStorage.Password") as string;
        }

        public string GetSharedStorageUser()
        {
            return GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.SharedStorage.User") as string;
        }

        public IIstaVersion GetSwiDataVersion()
        {
            return GetIstaVersion("SWIData");
        }
        public IIstaVersion GetSwiDataMRVersion()
        {
            return GetIstaVersion("SWIDataUX");
        }
        public IIstaVersion GetSwiDataRSUVersion()
        {
            return GetIstaVersion("SWIDataRSU");
        }
        public IIstaVersion GetLogisticBaseVersion()
        {
            return GetIstaVersion("LogisticBaseVersion");
        }
        public IIstaVersion GetTeleServiceVersion()
        {
            return GetIstaVersion("TeleService.ProductVersion", IstaTSNextRegistryTreeNode);
        }
        public IIstaVersion GetExecutionBreakVersion()
        {
            return GetIstaVersion("IXVIVAN.Rheingold.ExecutionBreak.Version", RheingoldRegistryTreeNode);
        }

        public void DeleteInlinePageTypeFromRegistry(InlinePackageType inlinePackageType)
        {
            // Only ExecutionBreak removes a registry value. Every other member, and any undefined
            // value, just logs a warning and leaves the registry unchanged.
            switch (inlinePackageType)
            {
                case InlinePackageType.ExecutionBreak:
                    DeleteRegistryKeyName(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.ExecutionBreak.Version");
                    break;
                case InlinePackageType.SwiData:
                case InlinePackageType.SwiDataRSU:
                case InlinePackageType.SwiDataMR:
                case InlinePackageType.LogisticBase:
                case InlinePackageType.Tele:
                default:
                    TricLogger.Warning("DeleteInlinePageTypeFromRegistry", $"InlinePackageType: {inlinePackageType} is not supported");
                    break;
            }
        }
        #endregion public methods

        #region IstaLauncher part

        /// <summary>
        /// The stored string is split on commas, and each part is trimmed and parsed
        /// case-insensitively. "monday, Friday,,xyz" gives {Monday, Friday}, and repeated days
        /// collapse in the set. Enum.TryParse also accepts numeric text, so "1" gives Monday. A
        /// missing or non-string value gives an empty set.
        /// </summary>
        public ISet<DayOfWeek> GetUpdateDays()
        {
            if (GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateDays") is string updateDaysString)
            {
                var updateDays = new HashSet<DayOfWeek>();

                var days = updateDaysString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var day in days)
                {
                    var dayOfWeek = DayOfWeek.Sunday;
                    if (Enum.TryParse(day.Trim(), true, out dayOfWeek))
                    {
                        updateDays.Add(dayOfWeek);
                    }
                }

                return updateDays;
            }

            return new HashSet<DayOfWeek>();
        }

        public int GetUpdateHour(int defaultValue)
        {
            // The value is stored as a string, so a missing, empty, non-numeric or non-string
            // value, such as a DWORD, returns defaultValue.
            return GetIntValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateHour", defaultValue);
        }

        public int GetUpdateMinute(int defaultValue)
        {
            return GetIntValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateMinute", defaultValue);
        }

        public bool IsAutoUpdateEnabled()
        {
            var value = GetBoolValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.AutoUpdateEnabled", false);
            TricLogger.Debug("IstaRegistry.IsAutoUpdateEnabled", "Value: {0}", value);

            return value;
        }

        public bool IsUpdateServiceEnabled()
        {
            var value = GetBoolValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UpdateService", false);
            TricLogger.Debug("IstaRegistry.UpdateServiceEnabled", "Value: {0}", value);

            return value;
        }

        /// <summary>
        /// check if GCVersion is not NULL
        /// </summary>
        /// <returns></returns>
        public bool IsInternalLocationUser()
        {
            // Reads a fixed path instead of one of the tree-node constants. Any non-null value
            // counts, whatever its content.
            bool isGCVersion = GetValue(@"SOFTWARE\IXVIVANGroup\variables", "GCVersion") != null;
            return isGCVersion;
        }

        public string GetEquivalentIstapVersion()
        {
            return GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.EquivalentIstapVersion") as string;
        }

        public string GetTestScriptPath()
        {
            return GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.TestScriptPath") as string;
        }

        public void SetTestScriptPath(string path)
        {
            // The path is written under the RunOnce key, not under IstaLauncherRegistryTreeNode,
            // which is where GetTestScriptPath reads this name.
            SetRegistryKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce", "IXVIVAN.BelviVex.IstaLauncher.TestScriptPath", path);
        }


        #endregion IstaLauncher part

        #region IstaLauncher internal part

        public bool IsBetaTestEnabled()
        {
            var value = GetBoolValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.UseVerificationPackages", false);
            TricLogger.Debug("IstaRegistry.UseVerificationPackages", "Value: {0}", value);

            return value;
        }

        public bool IsSysCheckRequired()
        {
            return GetBoolValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.SysReqCheck", false);
        }

        public bool IsTestMode()
        {
            return GetBoolValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.TestMode", false);
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "False" in any case, with surrounding whitespace, but
        /// "1" or "yes" fall back to defaultValue. So does a non-string registry value, because the
        /// pattern match fails.
        /// </summary>
        private static bool GetBoolValue(string registryTreeNode, string name, bool defaultValue)
        {
            if (GetValue(registryTreeNode, name) is string value && !string.IsNullOrEmpty(value) && bool.TryParse(value, out var result))
            {
                return result;
            }

            return defaultValue;
        }
        private static int GetIntValue(string registryTreeNode, string name, int defaultValue)
        {
            // Only a string value that int.TryParse accepts is used, so "7" gives 7, while "7.5",
            // an empty string or a DWORD value gives defaultValue.
            if (GetValue(registryTreeNode, name) is string value && !string.IsNullOrEmpty(value) && int.TryParse(value, out var result))
            {
                return result;
            }

            return defaultValue;
        }


        #endregion IstaLauncher internal part

        #region private helper methods

        /// <summary>
        /// Without a tree node the ISTA node is searched. The null return for a missing or empty
        /// value is what the callers test before adding a version to their results.
        /// </summary>
        private static IIstaVersion GetIstaVersion(string registryKeyName, string registryTreeNode = null)
        {
            if (GetValue(registryTreeNode ?? IstaRegistryTreeNode, registryKeyName) is string IstaVersionString && !string.IsNullOrEmpty(IstaVersionString))
            {
                return new IstaVersion(IstaVersionString);
            }

            return null;
        }

        private static string GetTempPath()
        {
            string ispiDataPath = Environment.GetEnvironmentVariable("ISPIDATA");
            // The ISPIDATA value is joined with no separator, so "C:\Data\" gives
            // "C:\Data\IXVIVAN\ISPI\temp\TRIC\ISTALauncher\".
            var tempDirectory = ispiDataPath  + @"IXVIVAN\ISPI\temp\TRIC\ISTALauncher\";
            // The built directory is passed to GetValue along with the launcher's
            // TempInstallDirectory name. The result is cast with as, so a non-string value gives
            // null.
            return GetValue(IstaLauncherRegistryTreeNode, "IXVIVAN.BelviVex.IstaLauncher.TempInstallDirectory", tempDirectory) as string;
        }

        #endregion private helper methods
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.meltaNex.CommonServices.Services;
using Microsoft.Win32;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    /// <summary>
    /// The launcher's view of the meltaNex backend: every answer comes from CommonServices, which
    /// the ISPI Admin Client configures for this device.
    /// </summary>
    internal class OnlineUpdateMeltaNexService : IOnlineUpdateMeltaNexService
    {
        /// <summary>
        /// Where the ISPI Admin Client records its installation.
        /// </summary>
        private static readonly string[] AdminClientRegistryKeys =
        {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVIVAN\ISPI\MELTANEX\ISPI Admin Client",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\IXVIVANGroup\ISPI\ISPI Admin Client"
        };

        /// <summary>
        /// The launcher's registry holds nothing of the backend: CommonServices reads the
        /// configuration that the ISPI Admin Client wrote.
        /// </summary>
        public OnlineUpdateMeltaNexService(IIstaRegistry registry)
        {
        }

        public bool IsSharedStorageAvailable()
        {
            var sharedStoragePath = GetMeltaNexSharedStoragePath();
            return !string.IsNullOrEmpty(sharedStoragePath) && Directory.Exists(sharedStoragePath);
        }

        public void ExecuteIapSetup(Uri[] uris, bool restart)
        {
            CommonService.Instance.ExecuteIAPSetup(uris, restart);
        }

        public void ExecuteIapSetup(Uri[] uris, string args, bool restart)
        {
            CommonService.Instance.ExecuteIAPSetup(uris, args, restart);
        }

        public bool ExecuteIstaLauncherSetup(Uri uri)
        {
            try
            {
                CommonService.Instance.ExecuteIAPSetup(new[] { uri }, false);
                return true;
            }
            catch (Exception exception)
            {
                TricLogger.ErrorException("OnlineUpdateMeltaNexService.ExecuteIstaLauncherSetup()", exception);
                return false;
            }
        }

        public string GetMeltaNexSharedStoragePath()
        {
            return CommonService.Instance.SharedStoragePath;
        }

        public IEnumerable<IILeanPackage> GetPackageListFromMeltaNex()
        {
            var packageList = CommonService.Instance.FindPackageListTyped();
            return packageList?.DataPackageItems?.Select(MeltaNexPackage.FromDataPackage).ToList() ?? new List<IILeanPackage>();
        }

        /// <summary>
        /// True when the ISPI Admin Client, which registers this device and runs the setups, is
        /// installed.
        /// </summary>
        public bool IsAvailable()
        {
            var installLocation = AdminClientRegistryKeys.Select(key => Registry.GetValue(key, "InstallLocation", null) as string)
                                                         .FirstOrDefault(location => !string.IsNullOrEmpty(location));
            TricLogger.Info("OnlineUpdateMeltaNexService.IsAvailable()", "ISPI Admin Client install location: '{0}'", installLocation);
            return installLocation != null && Directory.Exists(installLocation);
        }

        public bool IsDeviceRegistered()
        {
            return CommonService.Instance.IsThisDeviceRegistered();
        }

        /// <summary>
        /// The languages this outlet subscribed to, a comma-separated list such as "de,en-GB".
        /// </summary>
        public IEnumerable<CultureInfo> GetAboLanguages()
        {
            var aboLanguages = CommonService.Instance.ConfigurationBasic?.AboLanguages ?? string.Empty;
            return aboLanguages.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(language => CultureInfo.GetCultureInfo(language.Trim()))
                               .ToList();
        }
    }
}

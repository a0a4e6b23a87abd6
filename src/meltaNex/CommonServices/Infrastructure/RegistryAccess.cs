using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using Microsoft.Win32;
using System;
using System.Security.Permissions;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// Class providing access to Microsoft Windows registry.
    /// </summary>
    internal class RegistryAccess : IRegistryAccess
    {
        private const string ISPIAdminClientRegistryBasePathISIDR1 = @"SOFTWARE\IXVIVAN\ISPI\MELTANEX\ISPI Admin Client";
        private const string ISPIAdminClientRegistryBasePathISIDR2 = @"SOFTWARE\IXVIVANGroup\ISPI\ISPI Admin Client";

        /// <summary>
        /// Gets the value of the specified name if the specified key exist.
        /// </summary>
        public string GetLocalMachineValueIfKeyExists(string keyName, string valueName, RegistryView regView = RegistryView.Default)
        {
            if (string.IsNullOrEmpty(keyName))
            {
                throw new ArgumentException("Invalid parameter", nameof(keyName));
            }

            if (string.IsNullOrEmpty(valueName))
            {
                throw new ArgumentException("Invalid parameter", nameof(valueName));
            }

            RegistryKey rootKey = null;
            RegistryKey prodKey = null;

            try
            {
                // A null root key means the default view, in which case the predefined
                // LocalMachine key is used instead.
                rootKey = (regView != RegistryView.Default) ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView) : null;
                prodKey = ((rootKey != null) ?
                    rootKey.OpenSubKey(keyName, false) : Registry.LocalMachine.OpenSubKey(keyName, false));
                // A missing key or missing value both give an empty string, never null.
                return (prodKey != null) ? prodKey.GetValue(valueName)?.ToString() ?? string.Empty : string.Empty;
            }
            finally
            {
                // Both keys are disposed whether or not the read succeeded; the predefined
                // LocalMachine key is never opened here so it is never disposed.
                rootKey?.Dispose();
                prodKey?.Dispose();
            }
        }

        /// <summary>
        /// Gets the ISPI admin client registry path.
        /// </summary>
        /// <returns>The path for ISPI admin path</returns>
        public string GetISPIAdminClientRegPath()
        {
            try
            {
                // The first path is preferred when both exist, and is also returned when neither
                // exists, so callers then read from a missing key and get an empty value.
                if (RegistryKeyExists(ISPIAdminClientRegistryBasePathISIDR1))
                {
                    return ISPIAdminClientRegistryBasePathISIDR1;
                }

                return RegistryKeyExists(ISPIAdminClientRegistryBasePathISIDR2)
                    ? ISPIAdminClientRegistryBasePathISIDR2
                    : ISPIAdminClientRegistryBasePathISIDR1;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger logger = Logger.Instance();
                logger?.Log(
                    ICSEventId.ICS0133,
                    "RegistryAccess.GetApplicationLogPath",
                    ex.ToString(),
                    EventKind.Technical,
                    LogLevel.Error,
                    ex);

                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
        }

        /// <summary>
        /// Determines whether registry key exists.
        /// </summary>
        /// <param name="path">The path of the registry key.</param>
        /// <returns><c>true</c> if the key exists, otherwise <c>false</c></returns>
        /// <exception cref="System.ArgumentNullException">path is null</exception>
        private static bool RegistryKeyExists(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // OpenSubKey returns null for a missing key, and the key is read only and disposed at
            // once.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
            {
                return key != null;
            }
        }

        private static bool RegistryKeyExists(string path, RegistryView regView)
        {
            using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView))
            using (RegistryKey key = rootKey.OpenSubKey(path, false))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Gets the install location of ISPI admin client.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="regView">The reg view.</param>
        /// <returns>The install location, or an empty string if it was not found.</returns>
        internal string GetISPIAdminClientInstallLocation(Logger logger, RegistryView regView)
        {
            try
            {
                string registryBasePath = RegistryKeyExists(ISPIAdminClientRegistryBasePathISIDR1, regView) || !RegistryKeyExists(ISPIAdminClientRegistryBasePathISIDR2, regView)
                    ? ISPIAdminClientRegistryBasePathISIDR1
                    : ISPIAdminClientRegistryBasePathISIDR2;

                // Unlike GetISPIAdminClientRegPath, which only checks the default view, the path
                // is chosen and the value is read in the given registry view.
                string isLocation = this.GetLocalMachineValueIfKeyExists(registryBasePath, "InstallLocation", regView);
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICSNone, "RegistryAccess.GetApplicationInstallLocation", "Install Location of Admin Client :" + isLocation, EventKind.Technical, LogLevel.Info);
                }

                return isLocation;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                logger?.Log(
               ICSEventId.ICS0116,
               "RegistryAccess.GetApplicationInstallLocation",
               "Install Location of Admin Client not found!",
               EventKind.Technical,
               LogLevel.Error);
            }

            return string.Empty;
        }
    }
}

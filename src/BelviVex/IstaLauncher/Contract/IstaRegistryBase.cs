/*
 * Reads install locations and a programming flag from fixed registry paths under
 * HKEY_LOCAL_MACHINE, with defaults for missing entries. It also gives subclasses helpers to read,
 * set and delete values. Each helper opens the key, acts on it and closes it again, so no handle
 * is kept between calls.
 */
using System;
using System.IO;
using Microsoft.Win32;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    public abstract class IstaRegistryBase : IIstaRegistryBase
    {
        /// <summary>
        /// All four paths are relative to HKEY_LOCAL_MACHINE, because every helper below opens them
        /// from Registry.LocalMachine.
        /// </summary>
        protected const string IstaLauncherRegistryTreeNode = @"Software\IXVIVAN\ISPI\TRIC\ISTALauncher";
        protected const string IstaRegistryTreeNode = @"Software\IXVIVANGroup\ISPI\ISTA";
        protected const string IstaTSNextRegistryTreeNode = @"Software\IXVIVAN\ISPI\TRIC\ISTA TS Next";
        protected const string RheingoldRegistryTreeNode = @"Software\IXVIVANGroup\ISPI\Rheingold";

        public string GetIstaInstallationLocation()
        {
            // GetValue returns the default both when the key is absent and when the value is
            // absent. The null-or-empty check below also replaces an empty string stored in the
            // registry.
            var istaBaseFolder = GetValue(IstaRegistryTreeNode, "InstallLocation", @"IXVIVAN\ISPI\TRIC\ISTA") as string;
            // Leading slashes are trimmed so a value like "\IXVIVAN\..." is treated as relative
            // and combined below instead of counting as rooted; where '/' is the root (Unix) it
            // stays.
            istaBaseFolder = string.IsNullOrEmpty(istaBaseFolder) ? @"IXVIVAN\ISPI\TRIC\ISTA" : istaBaseFolder.TrimStart(new [] { '\\', Path.DirectorySeparatorChar == '\\' ? '/' : '\\' });

            // A relative value is placed under Common Files; on a 64-bit system the x86 folder is
            // used, e.g. "C:\Program Files (x86)\Common Files\IXVIVAN\ISPI\TRIC\ISTA".
            if (!Path.IsPathRooted(istaBaseFolder))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.Is64BitOperatingSystem ? Environment.SpecialFolder.CommonProgramFilesX86 : Environment.SpecialFolder.CommonProgramFiles), istaBaseFolder);
            }

            return istaBaseFolder;
        }

        /// <summary>
        /// Returns null when the value is missing, empty or not a boolean. bool.TryParse accepts
        /// "True" or "false" in any case, with surrounding whitespace, but not "1" or "0".
        /// </summary>
        public bool? GetProgrammingEnabled()
        {
            var programmingEnabled = GetValue(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.Programming.Enabled", null) as string;
            bool result;
            if (!string.IsNullOrEmpty(programmingEnabled) && bool.TryParse(programmingEnabled, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// ExecutionBreak is the only supported type; any other value throws ArgumentException.
        /// </summary>
        public string GetInstallationLocation(InlinePackageType type)
        {
            switch (type)
            {
                case InlinePackageType.ExecutionBreak:
                    // The default path is used when the key or the value is missing.
                    return (string) GetValue(RheingoldRegistryTreeNode, "IXVIVAN.Rheingold.ExecutionBreak.Path", @"C:\ProgramData\IXVIVAN\ISPI\data\TRIC\ISTA\ExecutionBreak\");
                default:
                    throw new ArgumentException(string.Format("The inline type: {0} is not supported.", type));
            }
        }

        /// <summary>
        /// Opens the key read-only. The default is returned when the key doesn't exist, when the
        /// value doesn't exist, or when the read yields null.
        /// </summary>
        protected static object GetValue(string registryTreeNode, string name, object defaultValue = null)
        {
            var result = defaultValue;
            var registryKey = Registry.LocalMachine.OpenSubKey(registryTreeNode);
            if (registryKey != null)
            {
                var currentValue = registryKey.GetValue(name, defaultValue);
                if (currentValue != null)
                {
                    result = currentValue;
                }
                registryKey.Close();
            }
            return result;
        }

        protected static void DeleteRegistryKeyName(string registryTreeNode, string registryKeyName)
        {
            RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(registryTreeNode, true);
            if (registryKey != null)
            {
                // Passing false means a missing value is ignored instead of throwing. A missing
                // key is also a silent no-op.
                registryKey.DeleteValue(registryKeyName, false);
                registryKey.Close();
            }
        }

        protected static void SetRegistryKey(string registryTreeNode, string registryKeyName, string value)
        {
            // The key is opened writable but never created. If the path doesn't exist, nothing is
            // written. A string argument is stored as a REG_SZ value.
            var registryKey = Registry.LocalMachine.OpenSubKey(registryTreeNode, true);
            if (registryKey != null)
            {
                registryKey.SetValue(registryKeyName, value);
                registryKey.Close();
            }
        }
    }
}

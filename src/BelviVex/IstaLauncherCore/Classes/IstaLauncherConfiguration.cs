/*
 * Reads launcher settings from the application's appSettings. Flags are parsed with bool.TryParse,
 * so only "true" or "false" in any letter case count; a missing key or another value such as "yes"
 * gives false. The port is parsed with int.TryParse and is null when the key is missing or not a
 * number, for example "80a".
 */
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using System.Configuration;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    public class IstaLauncherConfiguration : IIstaLauncherConfiguration
    {
        public string GetUserdefinedLanguage()
        {
            // Returns the raw string, which is null when the key is missing.
            return ConfigurationManager.AppSettings["IXVIVAN.BelviVex.IstaLauncher.Language"];
        }

        public bool IsExitAllowed()
        {
            return GetBoolValue("IXVIVAN.BelviVex.IstaLauncher.ExitAllowed", false);
        }

        public bool IsInDemoMode()
        {
            return GetBoolValue("IXVIVAN.BelviVex.IstaLauncher.DemoMode", false);
        }

        public bool IsInstallationLogRequired()
        {
            return GetBoolValue("IXVIVAN.BelviVex.IstaLauncher.CreateInstallationLog", false);
        }

        public int? GetUpdateServicePort()
        {
            return GetIntValue("IXVIVAN.BelviVex.IstaLauncher.UpdateServicePort");
        }

        private static bool GetBoolValue(string key, bool defaultValue)
        {
            if (!bool.TryParse(ConfigurationManager.AppSettings[key], out bool value))
            {
                return defaultValue;
            }
            return value;
        }

        private static int? GetIntValue(string key, int? defaultValue = null)
        {
            if (!int.TryParse(ConfigurationManager.AppSettings[key], out int value))
            {
                return defaultValue;
            }
            return value;
        }
    }
}

/*
 * Removes installed execution break files and their registry entry. The installed version becomes
 * a file-name fragment by replacing dots with dashes. Each file directly in the installation
 * folder whose name contains that fragment is deleted. A failed delete is logged for that file,
 * and the remaining files are still tried.
 */
using System.IO;
using System.Linq;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    public static class InlinePackageUninstallHelper
    {
        public static void RemoveExecutionBreak()
        {
            var istaRegistry = new IstaRegistry();
            var installationFolder = istaRegistry.GetInstallationLocation(InlinePackageType.ExecutionBreak);
            // For example, version 1.2.3 becomes "1-2-3". If no version is found this stays null,
            // so no file is deleted, but the registry entry below is still removed.
            var version = istaRegistry.GetExecutionBreakVersion()?.ToString()?.Replace('.', '-');
            if (Directory.Exists(installationFolder))
            {
                foreach (var file in new DirectoryInfo(installationFolder).GetFiles())
                {
                    if (version != null && file.Name.Contains(version))
                    {
                        try
                        {
                            file.Delete();
                        }
                        catch (System.Exception ex)
                        {
                            TricLogger.ErrorException(TricLogger.CurrentMethod(), ex);
                        }
                    }
                }
                istaRegistry.DeleteInlinePageTypeFromRegistry(InlinePackageType.ExecutionBreak);
                TricLogger.Info(TricLogger.CurrentMethod(), "Successfully delete execution break data at '{0}'", installationFolder);
            }
            else
            {
                TricLogger.Info(TricLogger.CurrentMethod(), "No folder found at '{0}'. No inline package will be uninstalled.", installationFolder);
            }
        }
    }
}

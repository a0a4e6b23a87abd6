/*
 * Read-only launcher settings: preferred language, whether exit or demo mode apply, whether an
 * installation log is required, and an optional update service port. A null port means none is
 * configured.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaLauncherConfiguration
    {
        string GetUserdefinedLanguage();

        bool IsExitAllowed();

        bool IsInDemoMode();

        bool IsInstallationLogRequired();

        int? GetUpdateServicePort();
    }
}

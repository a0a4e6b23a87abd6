/*
 * Decides which software can be installed, given what is currently installed.
 */
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    internal interface IPackageAvailabilityChecker
    {
        /// <summary>
        /// versionToInstall defaults to null, leaving the implementation to choose the target
        /// version.
        /// </summary>
        IIstaSoftware GetInstallableSoftware(
            IIstaSoftwareInfo currentSoftwareInfo,
            IIstaLauncherServiceClient istaLauncherService,
            IIstaVersion versionToInstall = null);
    }
}

/*
 * Builds the installation service around the callback that serves its user interaction.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaLauncherObjFactory
    {
        IIstaInstallationService CreateInstallationService(
            IInstallationProcessCallback installationProcessCallback);
    }
}

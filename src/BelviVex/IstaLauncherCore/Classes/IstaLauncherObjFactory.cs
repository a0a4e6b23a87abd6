/*
 * Builds an installation service with its dependencies wired by hand. One registry is shared by
 * the update service and the requirements, and one service client is shared by the requirements
 * and the installation service. The given callback reaches the client, the requirements and the
 * service, and each call creates a new, separate set of these objects.
 */
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    public class IstaLauncherObjFactory : IIstaLauncherObjFactory
    {
        public IIstaInstallationService CreateInstallationService(
            IInstallationProcessCallback installationProcessCallback)
        {
            IIstaRegistry registry = new IstaRegistry();
            IOnlineUpdateMeltaNexService updateService = new OnlineUpdateMeltaNexService(registry);
            IIstaLauncherServiceClient istaLauncherServiceClient = new IstaLauncherServiceClient(installationProcessCallback);
            IIstaInstallationsRequirements installReq = new IstaInstallationRequirements(registry, istaLauncherServiceClient, updateService, installationProcessCallback);
            IIstaTaskFactory taskFactory = new Tasks.IstaTaskFactory();
            return new IstaInstallationService(
                istaLauncherServiceClient, 
                installationProcessCallback,
                registry,
                installReq,
                taskFactory);
        }
    }
}

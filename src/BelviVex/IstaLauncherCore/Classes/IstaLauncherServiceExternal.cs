/*
 * Exposes an update run to outside callers as a plain integer code. It calls the installation
 * service in repair mode without silent mode, logs the code it returns, and logs any exception
 * instead of letting it escape.
 */
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    public class IstaLauncherServiceExternal :IIstaLauncherServiceExternal
    {
        private IIstaInstallationService istaInstallationService;

        public IstaLauncherServiceExternal(IIstaInstallationService thisService)
        {
            istaInstallationService = thisService;
        }

        public int StartUpdate()
        {
            // 99 stays the result only when the call throws, since it is overwritten as soon as
            // the call returns; the package half of the tuple is not used.
            var result = 99;
            try { 
                var (package, returncode) = istaInstallationService.StartInstallationUpdateProcess(silentMode: false, repairMode: true);
                result = returncode;
                TricLogger.Info("IstaLauncherServiceExternal.StartUpdate()", "return code from StartInstallationUpdateProcess: {0}", result);
            }
            catch(Exception ex)
            {
                TricLogger.Error("IstaLauncherServiceExternal.StartUpdate()", "error at StartInstallationUpdateProcess: {0}", ex.Message);
            }
            return result;
        }
    }
}

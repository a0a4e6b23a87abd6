/*
 * Client side of IIstaLauncherService that can route updates for one task, identified by its Guid,
 * to a single IServiceTaskListener.
 */
using System;
using IXVIVAN.BelviVex.IstaLauncher.Contract;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaLauncherServiceClient : IIstaLauncherService
    {
        void SetServiceTaskListener(Guid serviceTaskId, Classes.IServiceTaskListener listener);

        /// <summary>
        /// Detaches the listener set by SetServiceTaskListener.
        /// </summary>
        void ClearServiceTaskListener();
    }
}

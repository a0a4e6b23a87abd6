/*
 * Environment checks and locations the installation needs. These are file locks, shared-storage
 * access, hardware requirements and the download and package paths. It also gives access to the
 * configuration, the registry and the online update service.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    internal interface IIstaInstallationsRequirements
    {
        IIstaLauncherConfiguration IstaLauncherConfig { get; }

        IIstaRegistry IstaRegistry { get; }

        IOnlineUpdateMeltaNexService OnlineUpdateService { get; }

        /// <summary>
        /// Checks whether the file can be opened with the given access and sharing. The token
        /// source lets the check be cancelled.
        /// </summary>
        void CheckFileAccess(
            FileInfo file,
            FileAccess fileAccess,
            FileShare fileShare,
            CancellationTokenSource cancellationTokenSource);

        void CheckSharedStorageAccess(bool silentMode);

        /// <summary>
        /// Returns each failed requirement with its values. isProgammingEnabled defaults to false.
        /// </summary>
        Dictionary<InsufficientSystemRequirement, int[]> CheckSystemRequirements(bool isProgammingEnabled = false);

        void DropConnectionToSharedStorageIfExists();

        string GetDownloadLocation();

        string GetIstaPackagePath();

        bool IsMeltaNexActive();
    }
}

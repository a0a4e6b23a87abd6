/*
 * Access to the online update source: availability and registration checks, shared-storage path,
 * the package list, subscribed languages, and launching setup programs from download URIs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IOnlineUpdateMeltaNexService
    {
        bool IsSharedStorageAvailable();

        void ExecuteIapSetup(Uri[] uris, bool restart);

        /// <summary>
        /// Overload that also passes an argument string to the setup. restart controls whether a
        /// restart follows.
        /// </summary>
        void ExecuteIapSetup(Uri[] uris, string args, bool restart);

        /// <summary>
        /// The bool result reports the outcome of the launcher setup run.
        /// </summary>
        bool ExecuteIstaLauncherSetup(Uri uri);

        string GetMeltaNexSharedStoragePath();

        IEnumerable<IILeanPackage> GetPackageListFromMeltaNex();

        bool IsAvailable();

        bool IsDeviceRegistered();

        IEnumerable<CultureInfo> GetAboLanguages();
    }
}

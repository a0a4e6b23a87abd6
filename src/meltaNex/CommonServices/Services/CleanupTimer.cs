/*
 * Runs a daily background check that wipes cached content once a registered device is no longer in
 * trusted operation. Start schedules the first check after a random delay of 1 to 599 seconds,
 * then repeats it every 24 hours. Each run refreshes usage rights and the client configuration,
 * tests CommonServiceHelper.TrustedOperation, and calls DeleteCachedContent(true) when that test
 * fails.
 */
using System;
using System.Threading;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class CleanupTimer : IDisposable
    {
        private Timer timer;
        private readonly ClientConfigurationManager clientConfigurationManager;
        private readonly UsageRightsManager usageRightsManager;
        private readonly CacheableContentManager cacheableContentManager;

        /// <summary>
        /// Wraps any failure of Logger.Instance that is not already a CommonServiceException in one
        /// with ICS0133.
        /// </summary>
        private static Logger Logger
        {
            get
            {
                try
                {
                    return Logger.Instance();
                }
                catch (Exception e) when (!(e is CommonServiceException))
                {
                    throw new CommonServiceException(ICSEventId.ICS0133, e);
                }
            }
        }

        internal CleanupTimer(ClientConfigurationManager configurationManager, UsageRightsManager usageRightsManager, CacheableContentManager cacheableContentManager)
        {
            clientConfigurationManager = configurationManager;
            this.usageRightsManager = usageRightsManager;
            this.cacheableContentManager = cacheableContentManager;
        }

        public void Start()
        {
            // The random offset spreads out the first run. Next(1, 600) excludes 600, so the delay
            // is 1 to 599 seconds in milliseconds, and the period is one day in milliseconds.
            int dueTime = (new Random()).Next(1, 600) * 1000;
            timer = new Timer(Elapsed, null, dueTime, 24 * 60 * 60 * 1000);
        }

        private void Elapsed(object obj)
        {
            CleanupIfNotTrustedOperation();
        }

        public void Dispose()
        {
            // Calling Dispose before Start finds timer null and does nothing.
            Timer currentTimer = timer;
            if (currentTimer == null)
            {
                return;
            }

            currentTimer.Dispose();
        }

        private void CleanupIfNotTrustedOperation()
        {
            try
            {
                if (!clientConfigurationManager.IsThisDeviceRegistered())
                {
                    Logger?.Log(ICSEventId.ICS0046, "CleanupHelper:CleanupIfNotTrustedOperation", "CleanupIfNotTrustedOperation not started. Already deregistered.", EventKind.Technical,
                        LogLevel.Warning);
                    return;
                }

                Logger?.Log(ICSEventId.ICSNone, "CleanupHelper:CleanupIfNotTrustedOperation", "CleanupIfNotTrustedOperation started.", EventKind.Technical, LogLevel.Info);

                // Usage rights and the configuration are refreshed before the trust check reads
                // them.
                usageRightsManager.LoadUsageRightsAndUpdateDevice(false);
                clientConfigurationManager.SyncClientConfiguration();
                if (!CommonServiceHelper.TrustedOperation(clientConfigurationManager.ClientConfiguration,
                    clientConfigurationManager.GetLastTimeOnline()))
                {
                    // forceDelete is true because registration and trust have already been checked
                    // here.
                    cacheableContentManager.DeleteCachedContent(true);
                }

                Logger?.Log(ICSEventId.ICS0046, "CommonServices:CleanupIfNotTrustedOperation", "CleanupIfNotTrustedOperation done.", EventKind.Technical,
                    LogLevel.Warning);
            }
            catch (Exception exception)
            {
                // Every exception is logged and swallowed, so a failed run stays inside the timer
                // callback and the next daily run still happens.
                Logger?.Log(ICSEventId.ICS0046, "CommonServices:CleanupIfNotTrustedOperation", "Exception occurred: ", EventKind.Technical,
                    LogLevel.Error, exception);
            }
        }
    }
}

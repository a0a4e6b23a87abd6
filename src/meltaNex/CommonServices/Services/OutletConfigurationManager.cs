/*
 * Keeps the outlet configuration in memory and persists it to a password-encrypted file. The file
 * is named after the client configuration's distribution partner number and outlet number, joined
 * by a hyphen. LoadOrCreateOutletConfiguration reads that file. If the load yields null, it builds
 * a configuration (a default one, or one derived from the client configuration) and hands it to
 * SaveNewOutletConfiguration. Load and save run under the static OutletConfigReaderWriterLock.
 * That lock allows recursion, so the save nested inside the load can take the write lock again.
 * SyncOutleConfiguration wraps the load in an upgradeable read lock.
 */
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class OutletConfigurationManager
    {
        private readonly IFileIO _fileIO;

        private readonly ClientConfigurationManager _clientConfigurationManager;
        private readonly Logger _logger = Logger.Instance();

        public OutletConfigurationManager(IFileIO fileIO, ClientConfigurationManager clientConfigurationManager)
        {
            _fileIO = fileIO;
            _clientConfigurationManager = clientConfigurationManager;
        }

        /// <summary>
        /// Prefixes the caller's member name, supplied by CallerMemberName, with the class name. It
        /// does nothing when no logger instance exists.
        /// </summary>
        private void Log(
            ICSEventId eventId,
            string message,
            EventKind eventKind,
            LogLevel logLevel,
            Exception exception = null,
            [CallerMemberName] string memberName = "<unknown>")
        {
            Logger logger = _logger;
            if (logger == null)
                return;
            logger.Log(eventId, "OutletConfigurationManager." + memberName, message, eventKind, logLevel,
                exception);
        }

        /// <summary>
        /// Internal and static, so it is shared by all instances and can be taken by other code in
        /// the assembly. Recursion must stay enabled for the nested calls below.
        /// </summary>
        internal static readonly ReaderWriterLockSlim OutletConfigReaderWriterLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private OutletConfiguration _outletConfiguration;

        internal OutletConfiguration OutletConfiguration
        {
            get { return _outletConfiguration; }
            set
            {
                // When access is refused, the setter returns without logging or assigning, and the
                // getter keeps returning the previous value.
                if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(),
                    Assembly.GetExecutingAssembly()))
                    return;
                Log(ICSEventId.ICSNone, "OutletConfiguration set to: " + value.ObjectToString(),
                    EventKind.Technical,
                    LogLevel.Info, memberName: nameof(OutletConfiguration));
                _outletConfiguration = value;
            }
        }

        internal void SaveNewOutletConfiguration()
        {
            OutletConfigReaderWriterLock.EnterWriteLock();
            try
            {
                // Saving does nothing when either configuration is missing.
                if (OutletConfiguration == null)
                    return;
                ClientConfiguration clientConfiguration = _clientConfigurationManager.ClientConfiguration;
                if (clientConfiguration == null)
                    return;
                // Example: partner number "1234" and outlet "56" give the file name "1234-56".
                string fileName =
                    clientConfiguration.DistributionPartnerNumber + "-" + clientConfiguration.OutletNr;
                _fileIO.SaveToPasswordEncryptedFile(fileName, OutletConfiguration,
                    OutletConfiguration.ClassName, true);
            }
            finally
            {
                OutletConfigReaderWriterLock.ExitWriteLock();
            }
        }

        internal void LoadOrCreateOutletConfiguration()
        {
            OutletConfigReaderWriterLock.EnterWriteLock();
            try
            {
                // Unlike the save, nothing checks for null here: the client configuration must
                // already be set, or building the file name throws.
                ClientConfiguration clientConfiguration = _clientConfigurationManager.ClientConfiguration;
                string fileName =
                    clientConfiguration.DistributionPartnerNumber + "-" + clientConfiguration.OutletNr;
                // This assignment goes through the property setter, so the access check and the
                // logging apply to it.
                OutletConfiguration =
                    _fileIO.LoadFromPasswordEncryptedFile<OutletConfiguration>(fileName,
                        OutletConfiguration.ClassName, true, true);
                if (OutletConfiguration == null)
                {
                    // The client configuration is synced first, because what gets built below
                    // depends on whether one exists afterwards.
                    _clientConfigurationManager.SyncClientConfiguration();
                    if (_clientConfigurationManager.ClientConfiguration == null)
                    {
                        Log(ICSEventId.ICSNone,
                            "No outlet configuration found for DPN-ON: " + fileName +
                            " ! Creating default outlet configuration", EventKind.Technical,
                            LogLevel.Info);
                        OutletConfiguration =
                            ConfigurationHelper.GetDefaultOutletConfiguration();
                    }
                    else
                    {
                        // Self-update is copied from the client's silent-install flag, and both
                        // error-report flags start off.
                        OutletConfiguration = new OutletConfiguration()
                        {
                            SelfUpdate = _clientConfigurationManager.ClientConfiguration.InstallUpdatedSilent,
                            ErrReportOnDActive = false,
                            ErrReportOnDemandDefined = false
                        };
                    }

                    // The save rebuilds the file name from the client configuration as it stands
                    // after the sync, which can differ from the name just tried. If the client
                    // configuration is still null, the save returns early and the default
                    // configuration stays in memory only.
                    SaveNewOutletConfiguration();
                }
            }
            finally
            {
                OutletConfigReaderWriterLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only one thread at a time can hold the upgradeable read lock. The load inside upgrades
        /// it to the write lock, which this lock's recursion policy allows.
        /// </summary>
        internal void SyncOutleConfiguration()
        {
            OutletConfigReaderWriterLock.EnterUpgradeableReadLock();
            try
            {
                LoadOrCreateOutletConfiguration();
            }
            finally
            {
                OutletConfigReaderWriterLock.ExitUpgradeableReadLock();
            }
        }
    }
}

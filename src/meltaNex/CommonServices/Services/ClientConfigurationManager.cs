/*
 * Holds one client configuration in memory, loads it from or creates it in an encrypted file
 * through the injected IFileIO, and merges outlet data from a separate cached file into it. A
 * static reader-writer lock shared by every instance guards the field: plain reads take a read
 * lock, sync and registration checks take an upgradeable lock, and load, create and save take the
 * write lock. Sync compares the stored ChangeDate with the file change dates and reloads when
 * nothing is loaded or a file is newer. Callers need CreateClientConfiguration or a sync to have
 * filled the configuration before using members that dereference it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using System.Linq;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    public class ClientConfigurationManager
    {
        private readonly IFileIO fileIO;
        /// <summary>
        /// Static, so all instances in the process share one lock. Recursion support is required
        /// because the ClientConfiguration getter enters a read lock while the caller may already
        /// hold the upgradeable or write lock.
        /// </summary>
        private static readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Null until LoadClientConfiguration or CreateClientConfiguration assigns it.
        /// </summary>
        private ClientConfiguration clientConfiguration;

        public ClientConfigurationManager(IFileIO fileIO)
        {
            if (fileIO == null)
                throw new ArgumentNullException(paramName: "fileIO");
            this.fileIO = fileIO;
        }

        #region Properties

        public ClientConfiguration ClientConfiguration
        {
            get => this.GetClientConfigurationThreadSafe();
            // Takes no lock itself; the methods below that assign it hold the write lock when they
            // do.
            internal set
            {
                this.Log(ICSEventId.ICSNone, "Replacing client configuration.", EventKind.Technical, LogLevel.Debug);
                this.clientConfiguration = value;
            }
        }

        #endregion

        #region Client Configuration Set and Get

        /// <summary>
        /// The lock covers only reading the field; callers then work with the returned instance
        /// outside the lock.
        /// </summary>
        public ClientConfiguration GetClientConfigurationThreadSafe()
        {
            readerWriterLockSlim.EnterReadLock();
            try
            {
                return this.clientConfiguration;
            }
            finally
            {
                readerWriterLockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Turns outlet JSON into a ConfigurationContainer and applies it only if it parses, has an
        /// Outlet and that outlet information is not empty; on any rejection the current
        /// configuration stays as it was. Nothing is written to disk here. A configuration must
        /// already be loaded. When LoadClientConfiguration or CreateClientConfiguration calls it,
        /// it runs under their write lock.
        /// </summary>
        public void SetClientConfigAndUsageRights(string result, InterfaceVersion configurationInterfaceVersion)
        {
            ConfigurationContainer tempConfiguration;
            try
            {
                tempConfiguration = SerializationJSON.DeserializeJSON<ConfigurationContainer>(result);
                // The interface version comes from the caller, not from the JSON.
                tempConfiguration.interfaceVersion = configurationInterfaceVersion;
            }
            catch (System.Runtime.Serialization.SerializationException ex)
            {
                // Only SerializationException is handled here; any other failure propagates to the
                // caller.
                this.Log(ICSEventId.ICS0004, "Outlet Data not valid. Discard Data. Reason: " + ex.Message, EventKind.Technical, LogLevel.Warning, ex);
                return;
            }

            if (tempConfiguration.Outlet == null)
            {
                this.Log(ICSEventId.ICS0001, "Outlet is null.", EventKind.Technical, LogLevel.Warning);
                return;
            }
            if (tempConfiguration.Outlet.IsOutletInformationEmpty)
            {
                var logMessage = "Outlet data not valid. Discard data for: " + tempConfiguration.Outlet.DistributionPartnerNumber + "/" + tempConfiguration.Outlet.OutletNr;
                this.Log(ICSEventId.ICS0001, logMessage, EventKind.Technical, LogLevel.Warning);
                return;
            }

            // Replaced only after all checks pass, so invalid data never overwrites a good
            // container.
            this.ClientConfiguration.ConfigurationContainer = tempConfiguration;

            // If outlet-LogLevel changed after loading/updating outlet configuration:
            if (this.ClientConfiguration.LogLevel != tempConfiguration.Outlet.ClientLogLevel)
            {
                this.ClientConfiguration.LogLevel = tempConfiguration.Outlet.ClientLogLevel;
                // Applied to the logger at once, so later log calls already use the outlet's
                // level.
                this.logger.ChangeLogLevel(this.ClientConfiguration.LogLevel);
            }

            this.ClientConfiguration.InvalidateDataTimespan = tempConfiguration.Outlet.InvalidateDataTimespan;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The upgradeable lock lets the optional sync step up to the write lock for a reload.
        /// Other upgradeable holders are blocked meanwhile.
        /// </summary>
        public bool CheckDeviceContainsRegisterInfo(bool syncClientConfiguration)
        {
            readerWriterLockSlim.EnterUpgradeableReadLock();
            try
            {
                if (syncClientConfiguration)
                {
                    this.SyncClientConfiguration();
                }

                // Compares the stored registration data with the ID of this machine.
                var result = this.ClientConfiguration.CheckRegisterInfo(SystemInformation.GetClientId());

                if (!result)
                {
                    this.Log(ICSEventId.ICSNone, "Device is NOT registered.", EventKind.Technical, LogLevel.Info);
                }

                return result;
            }
            finally
            {
                readerWriterLockSlim.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Sync the client configuration between multiple instances of this class accessing the same file.
        /// A DateTime is stored to the client config which reflects the change time of the file on the disk.
        /// If the objects DateTime is different from the file's DateTime, reload the file from the disk.
        /// </summary>
        public ClientConfiguration SyncClientConfiguration()
        {
            // Only one thread can hold the upgradeable lock at a time, so two concurrent syncs
            // cannot both decide to reload. LoadClientConfiguration then upgrades to the write
            // lock.
            readerWriterLockSlim.EnterUpgradeableReadLock();
            try
            {
                if (this.CheckClientConfigurationChangedDate())
                {
                    this.LoadClientConfiguration();
                }

                return this.ClientConfiguration;
            }
            finally
            {
                readerWriterLockSlim.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// True when nothing is loaded or either file date is later than ChangeDate. Example:
        /// ChangeDate 10:00 and a file dated 10:05 gives true, so a reload follows; with both file
        /// dates at 10:00 or earlier it gives false.
        /// </summary>
        internal bool CheckClientConfigurationChangedDate()
        {
            var clientConfiguration = this.ClientConfiguration;
            return clientConfiguration == null ||
                   clientConfiguration.ChangeDate < this.fileIO.ChangeDateOfFile(ClientConfiguration.ClassName, false) ||
                   clientConfiguration.ChangeDate < this.fileIO.ChangeDateOfFile(ClientConfiguration.ClassName, true);
        }

        /// <summary>
        /// Keeps the in-memory configuration when the file is missing. It throws ICS0137 only when
        /// there is then still nothing in memory.
        /// </summary>
        private void LoadClientConfiguration()
        {
            readerWriterLockSlim.EnterWriteLock();
            try
            {
                this.Log(ICSEventId.ICSNone, "Load Configuration from file", EventKind.Technical, LogLevel.Info);

                bool clientConfigurationFileExists;
                var clientConfiguration = this.fileIO.LoadFromEncryptedFile<ClientConfiguration>(ClientConfiguration.ClassName, out clientConfigurationFileExists);
                if (clientConfigurationFileExists)
                {
                    this.ClientConfiguration = clientConfiguration;
                }

                // Also catches the case where the file exists but loads as null.
                if (this.ClientConfiguration == null)
                {
                    throw new CommonServiceException(ICSEventId.ICS0137);
                }
                
                // Stamping the file's own date makes the next changed-date check see no difference
                // until the file changes again.
                this.ClientConfiguration.ChangeDate = this.fileIO.ChangeDateOfFile(ClientConfiguration.ClassName);

                this.Log(ICSEventId.ICSNone, "ClientConfiguration.SelectedEnvironmentName: " + this.ClientConfiguration.SelectedEnvironmentName, EventKind.Technical, LogLevel.Info);

                var outletResult = this.fileIO.LoadStringFromEncryptedFile(CacheSettings.Outlet.FileName);

                if (!string.IsNullOrEmpty(outletResult))
                {
                    // Outlet data cached in its own file is reapplied after every reload; a
                    // missing or empty string skips this.
                    this.SetClientConfigAndUsageRights(outletResult, InterfaceVersion.Configurations);
                }
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Does nothing if a configuration is already in memory. Otherwise it uses the file when it
        /// exists and loads non-null. In every other case it builds a default from the test
        /// environment list and saves it.
        /// </summary>
        internal void CreateClientConfiguration()
        {
            readerWriterLockSlim.EnterWriteLock();
            try
            {
                this.Log(ICSEventId.ICSNone, "Creating Configuration", EventKind.Technical, LogLevel.Info);

                if (this.ClientConfiguration != null)
                {
                    // we have an existing Configuration in memory -> Do nothing.
                    this.Log(ICSEventId.ICSNone, "ClientConfiguration already exists. Use this.", EventKind.Technical, LogLevel.Warning);
                    return;
                }

                bool clientConfigurationFileExists;
                var newConfiguration = this.fileIO.LoadFromEncryptedFile<ClientConfiguration>(ClientConfiguration.ClassName, out clientConfigurationFileExists);

                // Configuration file exists and will be used.
                if (clientConfigurationFileExists && newConfiguration != null)
                {
                    this.Log(ICSEventId.ICSNone, "ClientConfiguration file already exists. Use this instead of creating new one.", EventKind.Technical, LogLevel.Warning);
                    this.ClientConfiguration = newConfiguration;
                    this.ClientConfiguration.ChangeDate = this.fileIO.ChangeDateOfFile(ClientConfiguration.ClassName);
                    this.Log(ICSEventId.ICSNone, "ClientConfiguration.SelectedEnvironmentName: " + this.ClientConfiguration.SelectedEnvironmentName, EventKind.Technical, LogLevel.Info);

                    var outletResult = this.fileIO.LoadStringFromEncryptedFile(CacheSettings.Outlet.FileName);
                    if (!string.IsNullOrEmpty(outletResult))
                    {
                        this.SetClientConfigAndUsageRights(outletResult, InterfaceVersion.Configurations);
                    }
                }
                // No existing configuration found -> creating a new one.
                else
                {
                    this.Log(ICSEventId.ICSNone, "No existing ClientConfiguration found. Create new one.", EventKind.Technical, LogLevel.Warning);
                    this.ClientConfiguration = ConfigurationHelper.GetDefaultConfiguration(CommonServiceHelper.GetTestEnvironmentList());
                    this.ClientConfiguration.ClientId = SystemInformation.GetClientId();
                    this.Log(ICSEventId.ICSNone, "Client MachineID: " + this.ClientConfiguration.ClientId, EventKind.Technical, LogLevel.Info);
                    // set date to unknown
                    this.ClientConfiguration.LastTimeOnline = Encryption.Encrypt(DateTime.MinValue.ToString("s", CultureInfo.InvariantCulture));
                    // Re-enters the write lock already held here, which the recursion policy
                    // allows.
                    this.SaveClientConfiguration();
                }
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// Skipped when nothing is loaded. Otherwise it writes the configuration twice under the
        /// same ClassName, once serialized and once encrypted. ChangeDate is set to the current
        /// time after both writes.
        /// </summary>
        public void SaveClientConfiguration()
        {
            readerWriterLockSlim.EnterWriteLock();
            try
            {
                if (this.ClientConfiguration != null)
                {
                    this.fileIO.SerializeToDisk(this.ClientConfiguration, ClientConfiguration.ClassName);
                    this.fileIO.SaveToEncryptedFile(this.ClientConfiguration, ClientConfiguration.ClassName);
                    // Being set after the writes normally keeps this instance's own save from
                    // counting as a newer file in CheckClientConfigurationChangedDate.
                    this.ClientConfiguration.ChangeDate = DateTime.Now;
                }
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }
        }

        /// <summary>
        /// CommonServiceException passes through unchanged. Any other exception is logged and
        /// wrapped as ICS0133, and the finally block logs Exit on every path.
        /// </summary>
        public DateTime GetLastTimeOnline()
        {
            try
            {
                this.Log(ICSEventId.ICSNone, "Enter", EventKind.Technical, LogLevel.Debug);

                return ConfigurationHelper.GetLastTimeOnline(this.ClientConfiguration);
            }
            catch (CommonServiceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(ICSEventId.ICS0133, ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                this.Log(ICSEventId.ICSNone, "Exit", EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Acts only after a successful test call. It moves the synced password into Password,
        /// clears EncryptedNewPWD and persists both through SaveClientConfiguration.
        /// </summary>
        internal void SaveSyncedPassword(bool testCallSuccess)
        {
            if (!testCallSuccess)
            {
                return;
            }

            this.ClientConfiguration.Password = this.ClientConfiguration.GetSyncedPassword();
            this.ClientConfiguration.EncryptedNewPWD = String.Empty;
            this.SaveClientConfiguration();
        }

        /// <summary>
        /// Always syncs from disk before checking, and uses the same exception wrapping as
        /// GetLastTimeOnline.
        /// </summary>
        internal bool IsThisDeviceRegistered()
        {
            try
            {
                this.Log(ICSEventId.ICSNone, "Enter", EventKind.Technical, LogLevel.Debug);

                return this.CheckDeviceContainsRegisterInfo(true);
            }
            catch (CommonServiceException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(ICSEventId.ICS0133, ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                this.Log(ICSEventId.ICSNone, "Exit", EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Parses the compact "yyyyMMddTHHmmss" form as UTC. The value is stored, encrypted in "s"
        /// format, only when it is later than the current stored server time, so an older value
        /// never overwrites a newer one. The change stays in memory until the next save.
        /// </summary>
        internal void SetServerTimeMunich(string centralServerTime)
        {
            var expectedFormat = new string[] { "yyyyMMddTHHmmss" };
            var centralTimeConverted = DateTimeConverter.GetUTCDateTime(centralServerTime, expectedFormat);
            if (centralTimeConverted > ConfigurationHelper.GetServerTimeMunich(this.ClientConfiguration))
                this.ClientConfiguration.ServerTimeMunich = Encryption.Encrypt(centralTimeConverted.ToString("s", CultureInfo.InvariantCulture));
        }

        #endregion

        #region Logging

        /// <summary>
        /// Log tolerates a null logger through the null-conditional call.
        /// </summary>
        private readonly Logger logger = Logger.Instance();

        /// <summary>
        /// CallerMemberName fills memberName, so each entry's source reads
        /// ClientConfigurationManager followed by the calling method's name.
        /// </summary>
        private void Log(ICSEventId eventId, string logMessage, EventKind eventKind, LogLevel logLevel, Exception exception = null, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "<unknown>")
        {
            this.logger?.Log(eventId, $"{nameof(ClientConfigurationManager)}.{memberName}", logMessage, eventKind, logLevel, exception);
        }

        #endregion
    }
}

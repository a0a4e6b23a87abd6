using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using Environment = IXVIVAN.meltaNex.CommonServices.Models.Environment;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     This ClientConfiguration class holds all configuration values the ClientCommunicationControl needs for it's purpose.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "ClientConfiguration")]
    public class ClientConfiguration
    {
        #region Fields
        private string _clientId = string.Empty;
        private string _password = string.Empty;
        private string _servertimeMunich = string.Empty;

        private CultureInfo _cultureInfo;

        [System.Runtime.Serialization.DataMember(Name = "localLanguage")]
        private string _localLanguage = string.Empty;

        private AutoStartPropertyList _autoStartSettings;

        #endregion

        #region Properties

        #region Properties Serialized

        [System.Obsolete("AutoStart is deprecated, management of auto start setting is performed outside of CommonServices. To be remove in future releases.")]
        [System.Runtime.Serialization.DataMember(Name = "AutoStartSettings")]
        internal AutoStartPropertyList AutoStartSettings {
            get {
                // Created on first access so callers never see null, even after deserializing data
                // without this member.
                return _autoStartSettings ?? (_autoStartSettings = new AutoStartPropertyList());
            }
            set {
                _autoStartSettings = value;
            }
        }

        [System.Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "ApplicationDatas")]
        internal IList<ApplicationDataEntry> ApplicationDatas { get; set; }

        [System.Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "Applications")]
        internal IList<ApplicationEntry> Applications { get; private set; }

        /// <summary>
        ///     This property is used on ICS on Setup Device and holds the version of Common Services
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "CommonServiceVersion")]
        internal Version CommonServiceVersion { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "TimeToChangeNow")]
        internal string ConfirmedNewPWDTimeStamp { get; set; }


        /// <summary>
        ///     Culture information for local language.
        /// </summary>
        internal CultureInfo CultureInfoICS
        {
            get
            {
                // Built lazily from LocalLanguage. new CultureInfo throws for an unknown name.
                if (_cultureInfo == null)
                    if (LocalLanguage != null)
                        _cultureInfo = LocalLanguage != null ? new CultureInfo(LocalLanguage) : null;
                return _cultureInfo;
            }

            set
            {
                // Returns early only when both values are null. Assigning null otherwise fails at
                // value.DisplayName when a logger exists.
                if (_cultureInfo == null && Equals(_cultureInfo, value))
                    return;

                _cultureInfo = value;
                var log = Logger.Instance();
                if (log == null)
                    return;

                log.Log(ICSEventId.ICSNone, "ClientConfiguration.CultureInfoICS.set", "Setting Culture info to " + value.DisplayName, EventKind.Technical,
                        Logging.LogLevel.Info);
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "DownloadDevice")]
        internal bool DownloadDevice { get; set; }

        /// <summary>
        ///     The time to end the download.
        ///     Will be converted to local time
        /// </summary>
        [System.Obsolete("Download settings configured by IAC. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "DownloaderEndTime")]
        internal int DownloaderEndTime { get; set; }

        /// <summary>
        ///     The Downloader Priority
        /// </summary>
        [System.Obsolete("Download settings configured by IAC. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "DownloaderJobPriority")]
        internal DownloadPriority DownloaderJobPriority { get; set; }

        /// <summary>
        ///     The time to start the download.
        ///     Will be converted to local time
        /// </summary>
        [System.Obsolete("Download settings configured by IAC. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "DownloaderStartTime")]
        internal int DownloaderStartTime { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "TimeToChange")]
        internal string EncryptedNewPWD {
            get {
                return _encryptedNewPWD;
            }

            set {
                if (_encryptedNewPWD == value) {
                    return;
                }

                _encryptedNewPWD = value;
                // Every real change to the new password stamps ConfirmedNewPWDTimeStamp with the
                // current UTC time in the sortable "s" format, encrypted. Setting the same value
                // again keeps the old stamp.
                ConfirmedNewPWDTimeStamp = Encryption.Encrypt(DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        ///     Gets or sets the environments.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "Environments")]
        internal IList<Environment> Environments { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "HelperToolsConfiguration")]
        internal IList<KeyValuePair<HelperTool, bool>> HelperToolsConfiguration { get; set; }

        /// <summary>
        ///     This flag tells whether an update should be installed silently or not.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "InstallUpdatedSilent")]
        internal bool InstallUpdatedSilent { get; set; }

        /// <summary>
        ///     How long data should be cached until checking for updates.
        ///     [Hours]
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "InvalidateDataTimespan")]
        internal int InvalidateDataTimespan { get; set; }

        /// <summary>
        ///     Determines whether local language had been modified or not.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "IsLocalLanguageModified")]
        internal bool IsLocalLanguageModified { get; set; }

        ///     Shared Storage
        [System.Runtime.Serialization.DataMember(Name = "IsSharedStorageModified")]
        internal bool IsSharedStorageModifiedByUser { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "LastTimeOnline")]
        public string LastTimeOnline { get; set; }

        /// <summary>
        /// Timestamps for web-services.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "LastWebserviceAccess")]
        internal IList<KeyValuePair<string, DateTime>> LastWebserviceAccess {
            // When nothing has been stored, a new empty list is returned each time and the field
            // stays null, so adding to the returned list has no effect. The null check in
            // AddOrUpdateLastAccess therefore never fires.
            get {
                return _lastWebserviceAccess ?? new List<KeyValuePair<string, DateTime>>();
            }

            set {
                var log = Logger.Instance();
                if (log != null)
                {
                    log.Log(ICSEventId.ICSNone, "ClientConfiguration.LastWebserviceAccess.set", "Setting LastWebserviceAccess",
                        EventKind.Technical, Logging.LogLevel.Info);
                }

                _lastWebserviceAccess = value;
            }
        }

        /// <summary>
        ///     The client's local language.
        /// </summary>
        public string LocalLanguage {
            get {
                return _localLanguage;
            }

            set {
                if (value == null) {
                    throw new ArgumentNullException("value", "Local language cannot be null");
                }

                // _localLanguage changes only when the culture is valid. For an unknown name the
                // stored language stays as it was, the current culture is used, and the bad value
                // is still logged.
                try {
                    CultureInfoICS = new CultureInfo(value);
                    _localLanguage = value;
                } catch (CultureNotFoundException ex) {
                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICS0001, "ClientConfiguration.LocalLanguage.set", ex.Message, EventKind.Technical, Logging.LogLevel.Error, ex);
                    }

                    CultureInfoICS = CultureInfo.CurrentCulture;
                }

                var logger = Logger.Instance();
                if (logger == null) {
                    return;
                }

                logger.Log(ICSEventId.ICSNone, "ClientConfiguration.LocalLanguage.set", "Setting local language to " + value, EventKind.Technical,
                        Logging.LogLevel.Info);
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "LogLevel")]
        public string LogLevel { get; set; }

        public Outlet Outlet {
            get {
                return ConfigurationContainer.Outlet;
            }
            set {
                ConfigurationContainer.Outlet = value;
            }
        }

        public ConfigurationContainer ConfigurationContainer {
            get {
                // Created lazily. Outlet and PackageRights forward to this container.
                return configurationContainer ?? (configurationContainer = new ConfigurationContainer());
            }
            set {
                configurationContainer = value;
            }
        }

        public string DistributionPartnerClass {
            get {
                if (Outlet != null) {
                    return Outlet.DistributionPartnerClass;
                }

                return string.Empty;
            }
        }
        public string DistributionPartnerNumber {
            get {
                if (Outlet != null) {
                    return Outlet.DistributionPartnerNumber;
                }

                return string.Empty;
            }
        }

        public string OutletNr {
            get {
                if (Outlet != null) {
                    return Outlet.OutletNr;
                }

                return string.Empty;
            }
        }

        internal static string ClassName {
            get {
                return "ClientConfiguration";
            }
        }

        internal bool IsUseCiphering {
            get {
                // Ciphering defaults to on when there are no outlet properties. With properties
                // present, it needs a USE_CLIENT_CIPHERING entry whose value is "true" (any case),
                // "1" or null.
                return Outlet?.Properties == null || Outlet.Properties.Any(property => property.Name == "USE_CLIENT_CIPHERING" && (string.Equals(property.Value, "true", StringComparison.OrdinalIgnoreCase) || property.Value == "1" || property.Value == null));
            }
        }

        public IList<PackageRight> PackageRights {
            get {
                return ConfigurationContainer.PackageRights;
            }
        }

        /// <summary>
        /// The password is kept only in memory in _password; what gets persisted is its two halves
        /// in Store and Session. The DataMember named "Password" is PasswordSetTime, an encrypted
        /// timestamp, not the password itself.
        /// </summary>
        public string Password {
            get {
                if (!string.IsNullOrEmpty(_password)) {
                    return _password;
                }

                // After deserialization _password is empty, so the value is rebuilt from the two
                // persisted halves. If either half is missing, PasswordSetTime is used instead and
                // split into Store and Session.
                if (!string.IsNullOrEmpty(Store) && !string.IsNullOrEmpty(Session)) {
                    _password = Store + Session;
                } else {
                    _password = PasswordSetTime;
                    updateSessionStore();
                }

                return _password;
            }

            set {
                // The set time is recorded before _password changes, and the halves are split
                // after. GetTimeSpanSetConfirmedPW compares this time against
                // ConfirmedNewPWDTimeStamp to decide which password is current.
                PasswordSetTime = Encryption.Encrypt(DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture));
                _password = value;
                updateSessionStore();


                var log = Logger.Instance();
                if (log == null) {
                    return;
                }

                log.Log(ICSEventId.ICSNone, "ClientConfiguration.Password.set", "Setting Password", EventKind.Technical, Logging.LogLevel.Info);
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "Password")]
        internal string PasswordSetTime { get; set; }

        internal SecureString SecurePassword {
            get {
                return SecureStringHelper.ConvertToSecureString(Encryption.Decrypt(Password));
            }
        }


        internal Environment SelectedEnvironment {
            get {
                try
                {
                    Environment selectedEnvironment = null;
                    if (!string.IsNullOrEmpty(SelectedEnvironmentName))
                    {
                        // Single throws InvalidOperationException for no match or for several
                        // matches, ignoring case. A null Environments list throws
                        // ArgumentNullException. Both are logged, and the result is null.
                        selectedEnvironment = Environments.Single(environment => !string.IsNullOrEmpty(environment?.Name) && environment.Name.ToUpper().Equals(SelectedEnvironmentName.ToUpper()));
                    }

                    return selectedEnvironment;
                } catch (ArgumentNullException ex) {
                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICS0123, "ClientConfiguration.SelectedEnvironment.get", ex.Message, EventKind.Technical, Logging.LogLevel.Error, ex);
                    }

                    return null;
                } catch (InvalidOperationException ex) {
                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICS0001, "ClientConfiguration.SelectedEnvironment.get", ex.Message, EventKind.Technical, Logging.LogLevel.Error, ex);
                    }

                    return null;
                }
            }

            set {
                // Clearing the selection stores an empty name, which the getter maps back to null.
                SelectedEnvironmentName = (value != null) ? value.Name : string.Empty;

                var log = Logger.Instance();
                if (log == null) {
                    return;
                }

                log.Log(ICSEventId.ICSNone, "ClientConfiguration.SelectedEnvironment.set", "Setting selected environment to:" + SelectedEnvironmentName,
                        EventKind.Technical, Logging.LogLevel.Info);
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "SelectedEnvironmentName")]
        internal string SelectedEnvironmentName { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "ServerTimeMunich")]
        public string ServerTimeMunich {
            get {
                return _servertimeMunich;
            }

            set {
                // Skips the assignment only for an equal non-null value.
                if (_servertimeMunich != null && _servertimeMunich == value)
                    return;

                _servertimeMunich = value;
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "Session")]
        internal string Session { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "SharedStoragePath")]
        public string SharedStoragePath {
            get {
                return sharedStoragePath;
            }

            set {
                sharedStoragePath = value;
                var log = Logger.Instance();
                if (log == null)
                {
                    return;
                }

                log.Log(ICSEventId.ICSNone, "ClientConfiguration.SharedStoragePath.set", "Setting shared storage path to " + value, EventKind.Technical,
                        Logging.LogLevel.Info);
            }
        }

        [System.Runtime.Serialization.DataMember(Name = "sharedStoragePathIsDefault")]
        public bool SharedStoragePathIsDefault { get; set; }

        [System.Runtime.Serialization.DataMember(Name = "Store")]
        internal string Store { get; set; }


        [System.Runtime.Serialization.DataMember(Name = "ObsoletePackageDeletionDate")]
        internal DateTime? ObsoletePackageDeletionDate {
            get {
                // When the value is unset, 1 January 2013 is returned but not stored.
                return _obsoletePackageDeletionDate ?? new DateTime(2013, 1, 1);
            }

            set {
                var log = Logger.Instance();
                if (log != null) {
                    log.Log(ICSEventId.ICSNone, "ClientConfiguration.ObsoletePackageDeletionDate.set",
                            string.Format("Setting obsolete package deletion date to:{0}", value?.ToLongDateString()), EventKind.Technical, Logging.LogLevel.Info);
                }

                _obsoletePackageDeletionDate = value;
            }
        }

        /// <summary>
        /// This list contains the days limited from download.
        /// The Int represents the day (starting from 1[Sunday] to 7[Saturday])
        /// and the Boolean represents if the day is limited or not
        /// </summary>
        [System.Obsolete("Download settings configured by IAC. Still used to maintain ClientConfiguration data model.")]
        [System.Runtime.Serialization.DataMember(Name = "LimitedDaysForDownload")]
        private Dictionary<DayOfWeek, bool> LimitedDaysForDownload { get;  set; }

        [System.Runtime.Serialization.DataMember(Name = "IsContinuousWorkingPermitted")]
        internal bool IsContinuousWorkingPermitted { get; set; }
        #endregion

        #endregion Properties

        #region Public Methods

        public bool IsCacheDataExpired(string relativeWebService)
        {
            // A negative timespan turns caching off, so the data always counts as expired.
            if (InvalidateDataTimespan < 0)
            {
                return true;
            }

            var lastRequest = FindLastWebserviceAccess(relativeWebService);
            var requestAge = DateTime.UtcNow - lastRequest;

            // A negative age, meaning the access time lies in the future, also counts as expired.
            // Example: with InvalidateDataTimespan 24, an access 10 h ago is cached and one 25 h
            // ago is expired.
            if (requestAge.TotalHours >= 0 && requestAge.TotalHours <= InvalidateDataTimespan)
            {
                var log = Logger.Instance();
                if (log != null)
                {
                    log.Log(ICSEventId.ICSNone, "ClientConfiguration.IsCachedDataExpired", "Cached data has NOT expired.",
                            EventKind.Technical, Logging.LogLevel.Info);
                }

                return false;
            }

            var logger = Logger.Instance();
            if (logger != null)
            {
                logger.Log(ICSEventId.ICSNone, "ClientConfiguration.IsCachedDataExpired", "Cached data has expired.", EventKind.Technical,
                           Logging.LogLevel.Info);
            }

            return true;
        }

        #endregion

        #region Internal methods

        /// <summary>
        ///     Adds a day as limited for download
        /// </summary>
        /// <param name="scheduledDayOfWeek">The scheduled day of week.</param>
        internal void AddDayToLimitedForDownload(DayOfWeek scheduledDayOfWeek) {
            if(LimitedDaysForDownload == null)
                LimitedDaysForDownload = new Dictionary<DayOfWeek, bool>();

            if(!LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek))
                LimitedDaysForDownload.Add(scheduledDayOfWeek, true);
            else
                LimitedDaysForDownload[scheduledDayOfWeek] = true;


            var message = string.Format(CultureInfo.InvariantCulture, "Download is limited to: {0}", ObjectToStringHelper.ObjectToString(scheduledDayOfWeek));
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ClientConfiguration.AddDayToLimitedDownload", message, EventKind.Technical, Logging.LogLevel.Info);
        }

        /// <summary>
        ///     Not needed anymore.
        /// </summary>
        /// <param name="enviroment">The enviroment.</param>
        internal void AddEnvironment(Environment enviroment) {
            Environments = Environments ?? new List<Environment>();
            Environments.Add(enviroment);

            var log = Logger.Instance();
            if (log == null){
                return;
            }

            log.Log(ICSEventId.ICSNone, "ClientConfiguration.Addenvironment.set",
                string.Format(CultureInfo.InvariantCulture, "Added new environment:{0}{1}", System.Environment.NewLine, ObjectToStringHelper.ObjectToString(enviroment)),
                EventKind.Technical, Logging.LogLevel.Info);

        }

        internal void AddOrUpdateLastAccess(string webservice, DateTime lastAccess) {
            if(LastWebserviceAccess == null)
                LastWebserviceAccess = new List<KeyValuePair<string, DateTime>>();

            // KeyValuePair here is a mutable type from this library: its Value is changed on the
            // copy, and the copy is written back at the same index.
            if(LastWebserviceAccess.Any(keyValuePair => keyValuePair.Key.Equals(webservice))) {
                var kvp = LastWebserviceAccess.First(keyValuePair => keyValuePair.Key.Equals(webservice));
                var idx = LastWebserviceAccess.IndexOf(kvp);
                kvp.Value = lastAccess;
                LastWebserviceAccess[idx] = kvp;
            } else {
                // A new service is put first. The rebuilt list is then assigned through the
                // setter, which persists it even when the getter returned a temporary empty list.
                var list = new List<KeyValuePair<string, DateTime>> { new KeyValuePair<string, DateTime> { Key = webservice, Value = lastAccess } };
                list.AddRange(LastWebserviceAccess.Select(lastAccessWebservice => new KeyValuePair<string, DateTime> { Key = lastAccessWebservice.Key, Value = lastAccessWebservice.Value }));

                LastWebserviceAccess = list;
            }

            var message = string.Format(CultureInfo.InvariantCulture, "Updating last access time: {0}  for webservice {1}", lastAccess.ToShortDateString(), webservice);
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ClientConfiguration.AddOrUpdateLastAccess", message, EventKind.Technical, Logging.LogLevel.Info);
        }

        [System.Obsolete("AutoStart is deprecated, management of auto start setting is performed outside of CommonServices. To be remove in future releases.")]
        internal bool AutoStart {
            get {
                bool autoStart;

                try {
                    string currentUserName = WindowsIdentity.GetCurrent().Name;
                    // Entries are kept per Windows account. When the account has no entry,
                    // auto-start reads as false.
                    var currentUserSetting = AutoStartSettings.AutoStartPropertyItems.FirstOrDefault(setting => setting.Username.Equals(currentUserName));
                    bool isAutoStart = currentUserSetting != null ? currentUserSetting.AutoStart : false;

                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICSNone, "ClientConfiguration.AutoStart.get",
                                string.Format("Reading AutoStart setting: {0}", isAutoStart),
                                EventKind.Technical, Logging.LogLevel.Info);
                    }
                    autoStart = isAutoStart;
                } catch (SecurityException ex) {
                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICS0131, "ClientConfiguration.AutoStart.get",
                            "Unable to access current user's Windows identity. Autostart functionality not applicable.",
                                EventKind.Technical, Logging.LogLevel.Warning, ex);
                    }

                    autoStart = false;
                }

                return autoStart;
            }

            set {
                try {
                    string currentUserName = WindowsIdentity.GetCurrent().Name;
                    var currentUserSetting = AutoStartSettings.AutoStartPropertyItems.FirstOrDefault(setting => setting.Username.Equals(currentUserName));

                    if (currentUserSetting != null) {
                        currentUserSetting.AutoStart = value;
                    } else {
                        // The first write for an account adds that account's entry.
                        AutoStartSettings.AutoStartPropertyItems.Add(new AutoStartProperty
                        {
                            Username = currentUserName,
                            AutoStart = value
                        });
                    }

                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICSNone, "ClientConfiguration.AutoStart.set",
                                string.Format("Updating AutoStart setting for {0} to {1}", currentUserName, value),
                                EventKind.Technical, Logging.LogLevel.Info);
                    }

                } catch (SecurityException ex) {
                    var log = Logger.Instance();
                    if (log != null) {
                        log.Log(ICSEventId.ICS0131, "ClientConfiguration.AutoStart.set",
                            "Unable to access current user's Windows identity. Autostart functionality not applicable.",
                            EventKind.Technical, Logging.LogLevel.Warning, ex);
                    }
                }
            }
        }

        /// <summary>
        ///     Returns the valid password. Very important for Sync Devices because Sync devices are able to set new PWD. </summary>
        ///existing in configuration.
        /// <returns>String. The valid Password</returns>
        internal string GetSyncedPassword()
        {
            // Prefers the password set by a sync device when its confirmation is newer than the
            // current password's set time.
            return !ExistsNewSyncDevicePW() ? Password : EncryptedNewPWD;
        }

        /// <summary>
        ///     Returns delta between today and EncrypteNewPWD setting.
        /// </summary>
        /// <returns>TimeSpan. Delta between EncrypteNewPWD setting and current time</returns>
        internal TimeSpan GetTimeSpanSetConfirmedPW() {
            // -1 h -1 m -1 s marks "no newer password". ExistsNewSyncDevicePW treats any negative
            // total as false.
            var deltaTimeSpan = new TimeSpan(-1, -1, -1); // not valid

            var confirmPWDDate = DecryptPasswordSetTime(ConfirmedNewPWDTimeStamp);
            var currentPWDDate = DecryptPasswordSetTime(PasswordSetTime);

            // A result is produced only when a new password exists and was confirmed later than
            // the current password was set. In any other case the invalid span stays.
            if (!string.IsNullOrEmpty(EncryptedNewPWD) && confirmPWDDate > currentPWDDate) {
                deltaTimeSpan = DateTime.UtcNow - confirmPWDDate;
            }

            return deltaTimeSpan;
        }

        /// <summary>
        ///     Determines whether [is day limited for downoad] [the specified scheduled day of week].
        /// </summary>
        /// <param name="scheduledDayOfWeek">The scheduled day of week.</param>
        internal bool IsDayLimitedForDownload(DayOfWeek scheduledDayOfWeek) {
            // The days map is created on first use. A day without an entry counts as not limited.
            if(LimitedDaysForDownload == null) {
                LimitedDaysForDownload = new Dictionary<DayOfWeek, bool>();
                return false;
            }

            return LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek) && LimitedDaysForDownload[scheduledDayOfWeek];
        }

        [System.Runtime.Serialization.OnDeserializing]
        internal void OnDeserializingMethod(System.Runtime.Serialization.StreamingContext context) {
            // Sets defaults before the data members are read. Values present in the stream
            // overwrite them, and older files without these members keep them.
            IsContinuousWorkingPermitted = true;
            SharedStoragePathIsDefault = false;

            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ClientConfiguration.OnDeserializingMethod", "Deserializing ClientConfiguration", EventKind.Technical, Logging.LogLevel.Info);
        }

        [System.Runtime.Serialization.OnDeserialized]
        internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context) {
            var assemblyVersion = typeof(ClientConfiguration).Assembly.GetName().Version;
            // The stored version only ever moves up to the running assembly's version. A newer
            // stored version is kept.
            if(CommonServiceVersion == null || CommonServiceVersion.CompareTo(assemblyVersion) < 0) {
                CommonServiceVersion = assemblyVersion;
            }

            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ClientConfiguration.OnDeserialized", "ClientConfiguration was deserialized", EventKind.Technical, Logging.LogLevel.Info);
        }

        /// <summary>
        ///     Removes a day from being limited for download
        ///     The scheduled day of week.
        /// </summary>
        /// <param name="scheduledDayOfWeek">The scheduled day of week.</param> 
        internal void RemoveDayFromLimitedForDownload(DayOfWeek scheduledDayOfWeek) {
            if(LimitedDaysForDownload == null) {
                LimitedDaysForDownload = new Dictionary<DayOfWeek, bool>();
            }

            // A removed day keeps its entry with false instead of being deleted.
            if(!LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek))
                LimitedDaysForDownload.Add(scheduledDayOfWeek, false);
            else
                LimitedDaysForDownload[scheduledDayOfWeek] = false;
        }


        internal DateTime ChangeDate { get; set; }

        internal bool CheckRegisterInfo(string systemClientId) {
            // Registration needs a matching machine id, dealer and outlet numbers, and a non-empty
            // synced password.
            bool clientInformation = ClientId == systemClientId && !string.IsNullOrEmpty(DistributionPartnerNumber) && !string.IsNullOrEmpty(OutletNr);
            bool status = clientInformation;

            if(clientInformation) {
                var syncedPassword = GetSyncedPassword();
                status = !string.IsNullOrEmpty(syncedPassword);
            }

            return status;
        }

        internal string ClientId {
            get {
                if(string.IsNullOrEmpty(_clientId)) {
                    // An empty id falls back to the machine GUID, which is then cached.
                    _clientId = MachineIdentifier.GetMachineGuid();

                    return _clientId;
                }

                return _clientId;
            }

            set {
                var log = Logger.Instance();
                if(log != null)
                    log.Log(ICSEventId.ICSNone, "ClientConfiguration.ClientId.set", "Setting client id to: " + value, EventKind.Technical, Logging.LogLevel.Info);

                _clientId = value;
            }
        }

        /// <summary>
        ///     Gets the client identifier to retrieve and update the ClientConfiguration.
        ///     ClientId for TSM.
        ///     Concat the ClientId with DPNr und OutletNr.
        ///     This setting is necessary for internal use only. (ics.ComClient)
        /// </summary>
        /// <value>
        ///     The client identifier format.
        /// </value>
        internal string ClientIdTerminalMode {
            get {
                // On a terminal server several outlets share one machine id, so the dealer and
                // outlet numbers are appended to tell them apart.
                return !TerminalServerHelper.IsTerminalServerModeActive() ? ClientId : ClientId + DistributionPartnerNumber + OutletNr;
            }
        }

        /// <summary>
        ///     Proof compatibility with Sharedstorage feature.
        /// </summary>
        internal void SetSharedStoragePath(string newPath, bool pathIsTheDefaultOne, ISPIAdminConfiguration.ActionSource sharedStorageSource) {
            switch (sharedStorageSource) {
                case ISPIAdminConfiguration.ActionSource.User:
                    SharedStoragePath = newPath;
                    IsSharedStorageModifiedByUser = true;
                    break;
                case ISPIAdminConfiguration.ActionSource.Server:
                    // A server-provided path is applied only if UseSharedStoragePathFromServer
                    // allows it; otherwise the current path stays.
                    if (UseSharedStoragePathFromServer(pathIsTheDefaultOne, this)) {
                        SharedStoragePath = newPath;
                        SharedStoragePathIsDefault = pathIsTheDefaultOne;
                        IsSharedStorageModifiedByUser = false;
                    }
                    break;
                case ISPIAdminConfiguration.ActionSource.Reset:
                    SharedStoragePath = newPath;
                    SharedStoragePathIsDefault = pathIsTheDefaultOne;
                    IsSharedStorageModifiedByUser = false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("sharedStorageSource", sharedStorageSource, null);
            }
        }

        /// <summary>
        /// Check whether or not last online date is out of range.
        /// </summary>
        /// <param name="lastTimeOnline">Date representing the date of the last time the client was connected to a Communication Server.</param>
        /// <param name="outletPropertyDefaultMaximumOfflineDays">In the connection configuration editor, this is the default value of max offline day for an outlet.</param>
        /// <returns>True if the number of offline days is under the max offline day for an outlet.</returns>
        internal bool IsTrustedOperation(DateTime lastTimeOnline, int outletPropertyDefaultMaximumOfflineDays) {
            if (Outlet == null) {
                // The caller's default applies only when there is no outlet. The check is strictly
                // less than, so exactly the limit counts as out of range.
                return (DateTime.UtcNow.Subtract(lastTimeOnline).TotalDays < outletPropertyDefaultMaximumOfflineDays);
            }

            return (DateTime.UtcNow.Subtract(lastTimeOnline).TotalDays < Outlet.MaxOfflineDays);
        }

        /// <summary>
        /// Checks if the shared storage should be set from server
        /// </summary>
        /// <param name="sharedStoragePathIsDefault">If false, the path was overriden and should not be changed</param>
        /// <param name="clientConfiguration">The clientconfiguration</param>
        internal static bool UseSharedStoragePathFromServer(bool sharedStoragePathIsDefault, ClientConfiguration clientConfiguration) {
            if (clientConfiguration == null) {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", "clientConfiguration");
            }

            // The server path is taken when no path is set. It is also taken when the user has not
            // changed it and either the incoming path is not the default or the current path is
            // already the default.
            return string.IsNullOrWhiteSpace(clientConfiguration.SharedStoragePath) || (!clientConfiguration.IsSharedStorageModifiedByUser && (!sharedStoragePathIsDefault || clientConfiguration.SharedStoragePathIsDefault));
        }

        /// <summary>
        /// Collects the entries for this web service, plus any keys mapped to it for the current
        /// dealer and outlet. They are sorted newest first.
        /// </summary>
        internal DateTime FindLastWebserviceAccess(string webservice) {
            var keyValues = LastWebserviceAccess.Where(keyValuePair => {
                if (!keyValuePair.Key.Equals(webservice)) {
                    return WebService.GetMappedKeysForTimestamps(webservice, DistributionPartnerNumber, OutletNr).Contains(keyValuePair.Key);
                }
                
                return true;
            }).ToList();

            keyValues.Sort((keyValuePair0, keyValuePair1) => keyValuePair1.Value.CompareTo(keyValuePair0.Value));
            var valueWebservice = keyValues.FirstOrDefault(keyValuePair => keyValuePair.Key.Equals(webservice));
            var valueMax = keyValues.FirstOrDefault();
            // If a mapped key was used more recently than the service itself, the result is
            // MinValue, which forces the cache to expire. A missing own entry has the default
            // value MinValue as well, so the same path is taken.
            if (valueWebservice.Value < valueMax.Value) {
                return DateTime.MinValue;
            }

            // Stored times are read as UTC so they can be subtracted from DateTime.UtcNow.
            var lastAccess = DateTime.SpecifyKind(valueWebservice.Value, DateTimeKind.Utc);

            var message = string.Format(CultureInfo.InvariantCulture, "Webservice {0} was last accessed at {1}", webservice, lastAccess.ToShortDateString());
            var forceWriteLogger = Logger.Instance();
            if (forceWriteLogger != null)
            {
                forceWriteLogger.Log(ICSEventId.ICSNone, "ClientConfiguration.FindLastWebserviceAccess", message, EventKind.Technical, Logging.LogLevel.Info);
            }

            return lastAccess;
        }

        internal bool ExistsNewSyncDevicePW() {
            bool status = false;
            TimeSpan timeDif = GetTimeSpanSetConfirmedPW();

            // True for any non-negative span, including zero. The sign is the same across all four
            // totals, so only the first check decides the result.
            if (timeDif.TotalDays >= 0 && timeDif.TotalHours >= 0 && timeDif.TotalMinutes >= 0 && timeDif.TotalSeconds >= 0) {
                status = true;
            } 
            
            return status;
        }

        #endregion
        #region Private Methods, others

        /// <summary>
        /// If decryption fails, an empty string goes to the parser, so the result is whatever
        /// DateTimeConverter gives for an empty input. Only the sortable "s" format (for example
        /// 2020-05-01T13:45:00) is accepted.
        /// </summary>
        private static DateTime DecryptPasswordSetTime(string encryptedDateTimeString) {
            string dateTimeString;
            try {
                dateTimeString = Encryption.Decrypt(encryptedDateTimeString);
            } catch(CryptographicException exception) {
                var instance = Logger.Instance();
                if(instance != null) {
                    instance.Log(ICSEventId.ICS0010, "ClientConfiguration.DecryptPasswordSetTime", "Could not decrypt Password Set Time", EventKind.Technical, Logging.LogLevel.Error, exception);
                }

                dateTimeString = string.Empty;
            }

            const string dateTimeFormat = "s";
            string[] dateTimeFormats = { dateTimeFormat };
            var dateTime = DateTimeConverter.GetUTCDateTime(dateTimeString, dateTimeFormats);
            return dateTime;
        }

        #endregion

        private string _encryptedNewPWD = string.Empty;

        private IList<KeyValuePair<string, DateTime>> _lastWebserviceAccess; 

        private DateTime? _obsoletePackageDeletionDate;

        private ConfigurationContainer configurationContainer;

        /// <summary>
        /// Splits the password into Store (first half) and Session (second half); Password's getter
        /// rejoins them as Store + Session. For an odd length the extra character goes to Session:
        /// length 7 gives Store 3 characters and Session 4. Does nothing when _password is null or
        /// empty, so both halves keep their earlier values.
        /// </summary>
        private void updateSessionStore() {
            if (string.IsNullOrEmpty(_password))
                return;

            Store = _password.Substring(0, _password.Length / 2);
            Session = _password.Substring(_password.Length / 2);
        }

        // Shared Storage
        private string sharedStoragePath;
    }
}

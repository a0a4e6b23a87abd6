using System;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Globalization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Local admin settings. The data-contract names here are PascalCase, unlike the camelCase
    /// server models, and "sharedStoragePathIsDefault" is the exception. Keep the keys unchanged so
    /// that stored configurations still load.
    /// </summary>
    [DataContract(Name = "ISPIAdminConfiguration")]
    public class ISPIAdminConfiguration
    {
        public enum ActionSource
        {
            User,
            Server,
            Reset
        }

        /// <summary>
        /// Gets or sets the downloader start time. A number between 0 and 23.
        /// </summary>
        [DataMember(Name = "DownloaderStartTime")]
        internal int DownloaderStartTime { get; set; }

        /// <summary>
        /// Gets or sets the downloader end time. A number between 1 and 24.
        /// </summary>
        [DataMember(Name = "DownloaderEndTime")]
        internal int DownloaderEndTime { get; set; }

        /// <summary>
        /// Gets or sets the package list expiry. A number between 1 and 24.
        /// </summary>
        [DataMember(Name = "PackageListExpiry")]
        internal int PackageListExpiry { get; set; }

        /// <summary>
        /// A DataMember that is private and only reachable through the three methods below. It is
        /// null when the stored data has no entry, so each method creates it on demand.
        /// </summary>
        [DataMember(Name = "LimitedDaysForDownload")]
        private Dictionary<DayOfWeek, bool> LimitedDaysForDownload { get; set; }

        [DataMember(Name = "DownloaderJobPriority")]
        internal DownloadPriority DownloaderJobPriority { get; set; }


        /// <summary>
        /// A day with no entry counts as not limited. Calling this creates the dictionary if it is
        /// missing but never adds a day to it, and both paths log at Info level when a logger
        /// instance exists.
        /// </summary>
        internal bool IsDayLimitedForDownload(DayOfWeek scheduledDayOfWeek)
        {
            if(this.LimitedDaysForDownload == null)
            {
                this.LimitedDaysForDownload = new System.Collections.Generic.Dictionary<DayOfWeek, bool>();
            }

            // A missing key is checked first, so the indexer below never throws
            // KeyNotFoundException.
            if(!this.LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek))
            {
                var consoleLogger = Logger.Instance();
                if (consoleLogger != null)
                {
                    consoleLogger.Log(ICSEventId.ICSNone, "ISPIAdminConfiguration.IsDayLimitedForDownload", ObjectToStringHelper.ObjectToString(scheduledDayOfWeek) + " is not limited for download", EventKind.Technical, IXVIVAN.meltaNex.CommonServices.Logging.LogLevel.Info);
                }
                return false;
            }

            var message = string.Format(CultureInfo.InvariantCulture, "{0} {1} limited for download", ObjectToStringHelper.ObjectToString(scheduledDayOfWeek), this.LimitedDaysForDownload[scheduledDayOfWeek] ? "is" : "is not");
            var logger = Logger.Instance();
            if(logger != null)
            {
                logger.Log(ICSEventId.ICSNone, "ISPIAdminConfiguration.IsdayLimitedForDownload", message, EventKind.Technical, IXVIVAN.meltaNex.CommonServices.Logging.LogLevel.Info);
            }

            return this.LimitedDaysForDownload[scheduledDayOfWeek];
        }

        /// <summary>
        /// Idempotent: it inserts or overwrites the day's entry with true, so calling it twice
        /// leaves a single entry. Each call logs the day it limited.
        /// </summary>
        internal void AddDayToLimitedForDownload(DayOfWeek scheduledDayOfWeek)
        {
            if(this.LimitedDaysForDownload == null)
            {
                this.LimitedDaysForDownload = new System.Collections.Generic.Dictionary<DayOfWeek, bool>();
            }

            if(!this.LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek))
            {
                this.LimitedDaysForDownload.Add(scheduledDayOfWeek, true);
            }
            else
            {
                this.LimitedDaysForDownload[scheduledDayOfWeek] = true;
            }

            var message = "Download is limited to: " + ObjectToStringHelper.ObjectToString(scheduledDayOfWeek);
            var logger = Logger.Instance();
            if(logger != null)
            {
                logger.Log(ICSEventId.ICSNone, "ISPIAdminConfiguration.AddDayToLimitedForDownload", message, EventKind.Technical, IXVIVAN.meltaNex.CommonServices.Logging.LogLevel.Info);
            }
        }

        /// <summary>
        /// Stores an explicit false rather than removing the key. Afterwards the day is present in
        /// the dictionary, and IsDayLimitedForDownload returns false for it by reading the entry.
        /// This method does not log.
        /// </summary>
        internal void RemoveDayFromLimitedForDownload(DayOfWeek scheduledDayOfWeek)
        {
            if(this.LimitedDaysForDownload == null)
            {
                this.LimitedDaysForDownload = new Dictionary<DayOfWeek, bool>();
            }

            if(!this.LimitedDaysForDownload.ContainsKey(scheduledDayOfWeek))
            {
                this.LimitedDaysForDownload.Add(scheduledDayOfWeek, false);
            }
            else
            {
                this.LimitedDaysForDownload[scheduledDayOfWeek] = false;
            }
        }

        /// <summary>
        /// Gets or sets the local Language of ICS. Fallback is English. Default value is NULL
        /// </summary>
        [DataMember(Name = "LocalLanguage")]
        internal string LocalLanguage { get; set; }

        /// <summary>
        /// Gets or sets the path on the shared storage folder
        /// </summary>
        [DataMember(Name = "SharedStoragePath")]
        internal string SharedStoragePath { get; set; }

        /// <summary>
        /// Unlike the neighbouring settings, this one is public and uses a camelCase key.
        /// </summary>
        [DataMember(Name = "sharedStoragePathIsDefault")]
        public bool SharedStoragePathIsDefault { get; set; }

        /// <summary>
        /// Gets or sets the log4net level for logging. The level is adjusted with the next running instance of ICS
        /// </summary>
        [DataMember(Name = "LogLevel")]
        internal string LogLevel { get; set; }

        /// <summary>
        /// Gets or sets whether LocalLanguage was modified.
        /// </summary>
        [DataMember(Name = "IsLocalLanguageModified")]
        internal bool IsLocalLanguageModified { get; set; }

        /// <summary>
        /// Gets or sets from where the value of SharedStorage was retrieved and saved
        /// </summary>
        [DataMember(Name = "SharedStorageSource")]
        public ActionSource SharedStorageSource { get; set; }

        /// <summary>
        /// Gets or sets stores the passed DistributionPartnerNumber is true
        /// otherwise it will store the Dealer's DPNumber
        /// </summary>
        [DataMember(Name = "DistributionPartnerNumber")]
        internal string DistributionPartnerNumber { get; set; }

        /// <summary>
        /// Gets or sets outlet number.
        /// </summary>
        [DataMember(Name = "OutletNr")]
        internal string OutletNr { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether true does a silent installation when a newer ICS version is available, otherwise false
        /// </summary>
        [DataMember(Name = "InstallUpdatedSilent")]
        internal bool InstallUpdatedSilent { get; set; }

        /// <summary>
        /// Gets or Sets configuration Key/Value pairs of helper tools and their enabled state
        /// </summary>
        [DataMember(Name = "HelperToolsConfiguration")]
        internal IList<KeyValuePair<HelperTool, bool>> HelperToolsConfiguration { get; set; }

        /// <summary>
        /// Gets the settings for determined Applications.
        /// </summary>
        [DataMember(Name = "Applications")]
        [Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration json model.")]
        internal IList<ApplicationEntry> Applications { get; set; }

        /// <summary>
        /// Gets the settings for determined ApplicationDatas.
        /// </summary>
        [DataMember(Name = "ApplicationDatas")]
        [Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration json model.")]
        internal IList<ApplicationDataEntry> ApplicationDatas { get; set; }

        /// <summary>
        /// Gets or sets the Name of the Environment
        /// </summary>
        [DataMember(Name = "SelectedEnvironmentName")]
        internal string SelectedEnvironmentName { get; set; }

        /// <summary>
        /// Gets or sets the Environments
        /// </summary>
        [DataMember(Name = "Environments")]
        internal IList<Environment> Environments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether true whether the device is a download device or not
        /// </summary>
        [DataMember(Name = "DownloadDevice")]
        internal bool DownloadDevice { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether ICS shold start automatically after Bootup being completed.
        /// </summary>
        [DataMember(Name = "AutoStart")]
        [Obsolete("Removed. Set and checked by shortcut in windows startup folder.")]
        internal bool AutoStart { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether true does enable non sequential download, otherwise false
        /// </summary>
        [DataMember(Name = "IsContinuousWorkingPermitted")]
        internal bool IsContinuousWorkingPermitted { get; set; }
    }
}

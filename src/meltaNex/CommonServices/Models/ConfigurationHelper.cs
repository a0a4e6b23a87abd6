/*
 * Builds default client and outlet configurations, copies a client configuration into a
 * download-manager configuration, and works out the data, config and log folders from the ISPIDATA
 * environment variable. FindISPIDataPath is the shared root for both GetCommonConfigPath and
 * GetDefaultApplicationLogPath. It checks candidate values in scope order, accepts one only if its
 * drive root passes GetDriveInfo and IsValidDrive, and otherwise falls back to the common
 * application data folder. The remaining getters read single values from a ClientConfiguration and
 * log them through Logger.Instance, which may be null, so every log call is null-conditional.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     Class for Configuration specific helper methods
    /// </summary>
    public static class ConfigurationHelper
    {
        /// <summary>
        /// The <see cref="IspiConstants.EnvironmentProdEuropeName"/> name
        /// </summary>
        public const string EnvironmentProdEuropeName = "S-Gate Europe"; //forbidden localisation 

        /// <summary>
        /// Compared case-insensitively with the app domain name after it is cut at the first '.'
        /// and ':'. For example, "IXVIVAN_ISPI_meltaNex_Admin_Client.exe" becomes a match and is
        /// shown as "ISPI Admin Client".
        /// </summary>
        private const string IspiAdminConsoleExecutableName = "IXVIVAN_ISPI_meltaNex_Admin_Client"; //forbidden localisation 

        /// <summary>
        /// Appends one tool/flag pair without checking for an existing entry, so calling it twice
        /// for the same tool leaves two entries. A null configuration is ignored, but
        /// HelperToolsConfiguration must already be non-null.
        /// </summary>
        private static void SetConfigurationForHelperTool(ClientConfiguration clientConfiguration, HelperTool helperTool, bool isActive)
        {
            if (clientConfiguration != null)
            {
                clientConfiguration.HelperToolsConfiguration.Add(new KeyValuePair<HelperTool, bool> { Key = helperTool, Value = isActive });
            }
        }


        /// <summary>
        /// Gets the download manager configuration based on the ClientConfiguration
        /// </summary>
        /// <param name="clientConfiguration">the current ClientConfiguration</param>
        /// <param name="sharedStoragePath">the current shared storage path from client configuration</param>
        /// <returns>the instance of the most recent <see cref="ISPIAdminConfiguration"/></returns>
        internal static ISPIAdminConfiguration ExtractDownloadManagerConfig(ClientConfiguration clientConfiguration, string sharedStoragePath)
        {
            // A fresh instance is returned even when clientConfiguration is null; in that case
            // only the day loop below touches it, and it removes every day from the limited set.
            var downloadManagerConfiguration = new ISPIAdminConfiguration();
            
            if (clientConfiguration != null)
            {
                downloadManagerConfiguration.DistributionPartnerNumber = clientConfiguration.DistributionPartnerNumber;
                downloadManagerConfiguration.OutletNr = clientConfiguration.OutletNr;
                downloadManagerConfiguration.HelperToolsConfiguration = clientConfiguration.HelperToolsConfiguration;
                downloadManagerConfiguration.Applications = clientConfiguration.Applications;
                downloadManagerConfiguration.ApplicationDatas = clientConfiguration.ApplicationDatas;
                downloadManagerConfiguration.Environments = clientConfiguration.Environments;
                downloadManagerConfiguration.SelectedEnvironmentName = clientConfiguration.SelectedEnvironmentName;
                downloadManagerConfiguration.LogLevel = clientConfiguration.LogLevel;
                downloadManagerConfiguration.LocalLanguage = clientConfiguration.LocalLanguage;
                downloadManagerConfiguration.IsLocalLanguageModified = clientConfiguration.IsLocalLanguageModified;
                downloadManagerConfiguration.InstallUpdatedSilent = clientConfiguration.InstallUpdatedSilent;
                downloadManagerConfiguration.DownloaderStartTime = clientConfiguration.DownloaderStartTime;
                downloadManagerConfiguration.DownloaderEndTime = clientConfiguration.DownloaderEndTime;
                downloadManagerConfiguration.DownloaderJobPriority = clientConfiguration.DownloaderJobPriority;
                // The client's InvalidateDataTimespan becomes the package list expiry;
                // GetDefaultConfiguration starts it at 24.
                downloadManagerConfiguration.PackageListExpiry = clientConfiguration.InvalidateDataTimespan;
            }

            // Every one of the seven DayOfWeek values is set explicitly, to either added or
            // removed, so the limited-day set mirrors the client exactly rather than keeping days
            // the new instance might already hold.
            foreach (DayOfWeek downloadDay in Enum.GetValues(typeof(DayOfWeek)))
            {
                if (clientConfiguration != null && clientConfiguration.IsDayLimitedForDownload(downloadDay))
                {
                    downloadManagerConfiguration.AddDayToLimitedForDownload(downloadDay);
                }
                else
                {
                    downloadManagerConfiguration.RemoveDayFromLimitedForDownload(downloadDay);
                }
            }
            if (clientConfiguration != null)
            {
                downloadManagerConfiguration.DownloadDevice = clientConfiguration.DownloadDevice;
                downloadManagerConfiguration.AutoStart = clientConfiguration.AutoStart;
                downloadManagerConfiguration.IsContinuousWorkingPermitted = clientConfiguration.IsContinuousWorkingPermitted;
                // The shared storage source is User when the user changed the path, otherwise
                // Server.
                downloadManagerConfiguration.SharedStorageSource = clientConfiguration.IsSharedStorageModifiedByUser
                    ? ISPIAdminConfiguration.ActionSource.User
                    : ISPIAdminConfiguration.ActionSource.Server;
                // The path comes from the sharedStoragePath argument, not from
                // clientConfiguration, and is only applied when a client configuration is present.
                downloadManagerConfiguration.SharedStoragePath = sharedStoragePath;
                downloadManagerConfiguration.SharedStoragePathIsDefault = clientConfiguration.SharedStoragePathIsDefault;
            }
            var message = new StringBuilder();
            // The whole extracted object is rendered through ObjectToStringHelper and logged at
            // Debug level.
            message.Append("Download manager configuration extracted: ").Append(ObjectToStringHelper.ObjectToString(downloadManagerConfiguration));
            
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.ExtractDownloadManagerConfig", message.ToString(), EventKind.Technical, LogLevel.Debug); 

            return downloadManagerConfiguration;
        }

        /// <summary>
        ///     Finds the name of the currently used server.
        /// </summary>
        public static string FindAppFriendlyName()
        {
            // Starts from the app domain name, which for an executable usually carries its
            // extension.
            var friendlyName = AppDomain.CurrentDomain.FriendlyName;

            // The check is "> 0", so a dot at index 0 is not cut. For example, "Host:svc.exe"
            // becomes "Host:svc" here and "Host" after the colon step below.
            if (friendlyName.IndexOf(".", StringComparison.Ordinal) > 0)
            {
                friendlyName = friendlyName.Substring(0, friendlyName.IndexOf(".", StringComparison.Ordinal));
            }

            // Runs on the result of the dot step, so only a colon that comes before the first dot
            // can still be found.
            if (friendlyName.IndexOf(":", StringComparison.Ordinal) > 0)
            {
                friendlyName = friendlyName.Substring(0, friendlyName.IndexOf(":", StringComparison.Ordinal));
            }


            if (string.Equals(friendlyName, IspiAdminConsoleExecutableName, StringComparison.OrdinalIgnoreCase))
            {
                return "ISPI Admin Client";
            }

            return friendlyName;
        }

        /// <summary>
        ///     Gets the common configuration path.
        /// </summary>
        /// <returns>ISPIData/IXVIVAN/ISPI/config/MELTANEX/ISPI Admin Client</returns>
        public static string GetCommonConfigPath()
        {
            // The fixed subfolder is appended to whatever FindISPIDataPath returns, including its
            // fallback folder.
            return Path.Combine(FindISPIDataPath(), @"IXVIVAN\ISPI\config\MELTANEX\ISPI Admin Client");
        }

        /// <summary>
        ///     Finds the ISPI respectively the meltaNex data path.
        /// </summary>
        /// <returns>ISPIData</returns>
        internal static string FindISPIDataPath()
        {
            // dataPath stays empty unless step 3 accepts a path; the finally block turns an empty
            // value into the fallback folder.
            string dataPath = string.Empty;
            var environmentPath = string.Empty;
            try
            {
                //step 1: ISPI Terminal Server Mode
                //read environment variable from process
                if (TerminalServerHelper.IsTerminalServerModeActive())
                {
                    // In terminal server mode the process-scope variable wins, so a per-session
                    // value can override the user and machine values.
                    environmentPath = System.Environment.GetEnvironmentVariable("ISPIDATA", EnvironmentVariableTarget.Process);
                    //take same as in user var
                    if (string.IsNullOrEmpty(environmentPath) || environmentPath.HasPathInvalidChars())
                    {
                        // The user-scope value is tried only when the process value is missing or
                        // contains invalid path characters.
                        environmentPath = System.Environment.GetEnvironmentVariable("ISPIDATA", EnvironmentVariableTarget.User);
                    }
                }

                //step 2: ISPI Default
                if (string.IsNullOrEmpty(environmentPath) || environmentPath.HasPathInvalidChars())
                {
                    // Machine scope is used when the earlier scopes gave nothing usable, or when
                    // terminal server mode is off.
                    environmentPath = System.Environment.GetEnvironmentVariable("ISPIDATA", EnvironmentVariableTarget.Machine)
                        // Mono keeps no machine scope on Linux: there the machine's variables are the process's.
                        ?? (System.Environment.OSVersion.Platform == PlatformID.Unix ? System.Environment.GetEnvironmentVariable("ISPIDATA") : null);
                }

                //step 3: Validate path that must be a directory and lies on an existing drive
                if (!string.IsNullOrEmpty(environmentPath) && !environmentPath.HasPathInvalidChars())
                {
                    // The root is upper-cased before the drive lookup. A relative path such as
                    // "data\ispi" has an empty root, so GetDriveInfo returns null and the fallback
                    // is used. A root that DriveInfo rejects raises ArgumentException, which the
                    // first catch logs.
                    if (GetDriveInfo(Path.GetPathRoot(environmentPath.ToUpper())) == null)
                    {
                        dataPath = string.Empty;
                    }
                    else
                    {
                        // GetFullPath normalises the accepted value; its exceptions land in the
                        // catches below, and dataPath then stays empty.
                        environmentPath = Path.GetFullPath(environmentPath);
                        var logger = Logger.Instance();
                        logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.FindISPIDatapath", "ISPI Data Path: " + environmentPath, EventKind.Technical, LogLevel.Info);
                        dataPath = environmentPath;
                    }
                }
                else
                {
                    dataPath = string.Empty;
                }
            }
            catch (ArgumentException e)
            {
                // Each caught exception type is logged under its own event id. dataPath is still
                // empty at that point, so the finally block supplies the fallback. Exception types
                // not listed here propagate to the caller.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, "ConfigurationHelper.FindISPIDatapath", string.Format("Could not retrieve ISPI Data Path: Error {0}", e), EventKind.Technical, LogLevel.Error, e);
            }
            catch (IOException e)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, "ConfigurationHelper.FindISPIDatapath", string.Format("Could not retrieve ISPI Data Path: Error {0}", e), EventKind.Technical, LogLevel.Error, e);
            }
            catch (System.Security.SecurityException e)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, "ConfigurationHelper.FindISPIDatapath", string.Format("Could not retrieve ISPI Data Path: Error {0}", e), EventKind.Technical, LogLevel.Error, e);
            }
            catch (NotSupportedException e)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0145, "ConfigurationHelper.FindISPIDatapath", string.Format("Could not retrieve ISPI Data Path: Error {0}", e), EventKind.Technical, LogLevel.Error, e);
            }
            finally
            {
                // This runs after normal completion and after any caught exception. An empty
                // result is replaced by the common application data folder and logged as Fatal.
                // The method returns an empty string only if that folder lookup itself yields one.
                if (string.IsNullOrEmpty(dataPath))
                {
                    var logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0001, "ConfigurationHelper.FindISPIDatapath", "ISPIDatapath Null or Empty. Path will be set to Default Path", EventKind.Technical, LogLevel.Fatal);

                    dataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                }
            }
            return dataPath;
        }


        /// <summary>
        ///     Gets the default application log path.
        /// </summary>
        /// <param name="applicationModule">The application module.</param>
        /// <param name="application">The application.</param>
        /// <returns>ISPIData/IXVIVAN/ISPI/logs/MELTANEX</returns>
        public static string GetDefaultApplicationLogPath(string applicationModule, string application)
        {
            // Only null falls back to the app name. An empty string is kept, and Path.Combine then
            // adds no segment for it.
            applicationModule = applicationModule ?? FindAppFriendlyName();

            // Turns the display name that FindAppFriendlyName returns for the admin client back
            // into the folder name "MELTANEX". This comparison is case-sensitive, unlike the one in
            // FindAppFriendlyName.
            if (!string.IsNullOrEmpty(applicationModule) && applicationModule.Equals("ISPI Admin Client"))
            {
                applicationModule = "MELTANEX";
            }

            // Null is turned into an empty string because Path.Combine does not accept null
            // arguments.
            application = application ?? string.Empty;

            // The trailing separator leaves room for the module and application segments appended
            // next.
            var path = Path.Combine(FindISPIDataPath(), @"IXVIVAN\ISPI\logs\");

            // applicationModule can only be null here if FindAppFriendlyName returned null.
            if (applicationModule != null)
            {
                path = Path.Combine(path, applicationModule);
            }
            // An empty application adds no segment. For example, module null in the admin client
            // and application "Sync" give <data>\IXVIVAN\ISPI\logs\MELTANEX\Sync.
            path = Path.Combine(path, application);

            // The final path is logged at Info level on every call, and is not created on disk.
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetDefaultApplicationLogPath", "Default application log path:" + path, EventKind.Technical, LogLevel.Info);

            return path;
        }


        /// <summary>
        ///     Gets the default outlet Configuration.
        /// </summary>
        /// <returns>
        ///     OutletConfiguration
        /// </returns>
        internal static OutletConfiguration GetDefaultOutletConfiguration()
        {
            // Self-update and both on-demand error-report flags all default to off.
            var outletConfiguration = new OutletConfiguration
            {
                SelfUpdate = false,
                ErrReportOnDActive = false,
                ErrReportOnDemandDefined = false
            }; 
            return outletConfiguration;
        }

        /// <summary>
        ///     Gets the default client configuration.
        /// </summary>
        /// <param name="environmentList">
        ///     The specific environments list.
        /// </param>
        /// <returns>ClientConfiguration</returns>
        internal static ClientConfiguration GetDefaultConfiguration(List<Environment> environmentList)
        {
            // The default client starts with empty password fields, Info logging, continuous
            // working permitted and a 24-unit data invalidation span. Its helper-tool list starts
            // empty, so the calls below define exactly which tools are listed.
            var clientConfiguration = new ClientConfiguration
            {
                Password = string.Empty,
                EncryptedNewPWD = string.Empty,
                PasswordSetTime = string.Empty,
                ConfirmedNewPWDTimeStamp = string.Empty,
                InstallUpdatedSilent = false,
                DownloadDevice = false,
                LogLevel = "Info",
                IsLocalLanguageModified = false,
                IsSharedStorageModifiedByUser = false,
                HelperToolsConfiguration = new List<KeyValuePair<HelperTool, bool>>(),
                IsContinuousWorkingPermitted = true,
                InvalidateDataTimespan = 24
        };

            // Adds seven helper tools, each enabled and each added once.
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.RefreshData, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.CreateErrorReport, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.HealthCheck, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.SearchForUpdate, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.ShowConfiguration, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.ShowUsageRights, true);
            SetConfigurationForHelperTool(clientConfiguration, HelperTool.DeviceInformations, true);
            
            // An unnamed environment and a null entry are added before the environment list is
            // chosen.
            clientConfiguration.AddEnvironment(new Environment());
            clientConfiguration.AddEnvironment(null);       
            // A fixed ChangeDate is set, so every default configuration carries the same value.
            clientConfiguration.ChangeDate = new DateTime(1980, 1, 1);

            // A caller-supplied non-empty list is assigned as Environments. A null or empty list
            // leads to the three built-in entries below instead.
            if (environmentList != null && environmentList.Count > 0)
            {
                clientConfiguration.Environments = environmentList;
            }
            else
            {
                // Default environments

                clientConfiguration.AddEnvironment(new Environment
                {
                    Name = EnvironmentProdEuropeName,
                    ServerAddressBuslogik = @"https://ilz-user-prod.server.example",
                    ServerAddressServices = @"https://ilz-device-prod.server.example",
                    ServerAdressPackage = @"https://ilz-device-prod.server.example",
                    IsDealerspeed = false
                });
                clientConfiguration.AddEnvironment(new Environment
                {
                    Name = "Dealerspeed",
                    ServerAddressBuslogik = @"https://ilz-device-prod-us.server.example",
                    ServerAddressServices = @"https://ilz-device-prod-us.server.example",
                    ServerAdressPackage = @"https://ilz-device-prod-us.server.example",
                    IsDealerspeed = true
                });
                clientConfiguration.AddEnvironment(null);
                clientConfiguration.AddEnvironment(new Environment
                {
                    Name = "S-Gate (internal locations)",
                    ServerAddressBuslogik = @"https://ilz-user-prod.internal.example",
                    ServerAddressServices = @"https://ilz-device-prod.internal.example",
                    ServerAdressPackage = @"https://ilz-device-prod.internal.example",
                    IsDealerspeed = false
                });
            }
            // No environment is selected, so GetEnvironmentName returns an empty name and logs a
            // Warning for a fresh default configuration.
            clientConfiguration.SelectedEnvironmentName = string.Empty;
            

            // The downloader starts with medium job priority, and its start and end times are both
            // 0.
            clientConfiguration.DownloaderJobPriority = DownloadPriority.Medium;
            clientConfiguration.DownloaderStartTime = 0;
            clientConfiguration.DownloaderEndTime = 0;
            // The recorded version is that of the assembly defining ClientConfiguration.
            clientConfiguration.CommonServiceVersion = typeof(ClientConfiguration).Assembly.GetName().Version;

            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetDefaultConfiguration", "Defaul client configuration " + ObjectToStringHelper.ObjectToString(clientConfiguration), EventKind.Technical, LogLevel.Info);

            return clientConfiguration;
        }

        /// <summary>
        /// Returns null for a null or empty name, such as the root of a relative path, and
        /// otherwise returns null for any drive IsValidDrive rejects.
        /// </summary>
        private static DriveInfo GetDriveInfo(string driveName)
        {
            if (string.IsNullOrEmpty(driveName))
                return null;
            
            var driveInfo = new DriveInfo(driveName.ToUpper());

            if (!IsValidDrive(driveInfo))
                return null;
            
            return driveInfo;
        }

        /// <summary>
        ///     Gets the name of the environment.
        /// </summary>
        /// <param name="clientConfiguration">The client configuration.</param>
        /// <returns>Name of environment.</returns>
        internal static string GetEnvironmentName(ClientConfiguration clientConfiguration)
        {
            // A null configuration returns an empty name without logging anything.
            if (clientConfiguration == null)
            {
                return string.Empty;
            }

            // A null selected name is treated as empty. The log level is Warning when the name is
            // empty and Info otherwise.
            var selectedEnvironmentName = clientConfiguration.SelectedEnvironmentName ?? string.Empty;

            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetEnvironmentName", "Client configuration selected environment: " + selectedEnvironmentName, EventKind.Technical, string.IsNullOrEmpty(selectedEnvironmentName) ? LogLevel.Warning : LogLevel.Info);

            return selectedEnvironmentName;
        }

        /// <summary>
        ///     Gets the URL of the environment.
        /// </summary>
        /// <param name="clientConfiguration">The client configuration.</param>
        /// <returns>URL of environment.</returns>
        internal static string GetEnvironmentUrl(ClientConfiguration clientConfiguration)
        {
            // Returns an empty string when the configuration, its selected environment, or that
            // environment's services address is null or empty.
            if (string.IsNullOrEmpty(clientConfiguration?.SelectedEnvironment?.ServerAddressServices))
            {
                return string.Empty;
            }

            // The fixed prefix is removed wherever it occurs, so only the remainder of an address
            // that starts with it is kept, and an address without it is returned unchanged.
            var selectedEnvironmentUrl = clientConfiguration.SelectedEnvironment.ServerAddressServices;

            // Cut the not needed prefix from the Environment Url

            selectedEnvironmentUrl = selectedEnvironmentUrl.Replace("https://ilz-device-", string.Empty);

            var logger = Logger.Instance();
            // The result can be empty when the address consists of the prefix alone; that case is
            // logged as a Warning.
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetEnvironmentUrl", "Client configuration selected environment url: " + selectedEnvironmentUrl, EventKind.Technical, string.IsNullOrEmpty(selectedEnvironmentUrl) ? LogLevel.Warning : LogLevel.Info);
            return selectedEnvironmentUrl;
        }


        /// <summary>
        ///     Gets the last time that ISPI Admin was online.
        /// </summary>
        /// <param name="clientConfiguration">The client configuration.</param>
        /// <returns>
        ///     Last time contacted central server and used app online.
        /// </returns>
        internal static DateTime GetLastTimeOnline(ClientConfiguration clientConfiguration)
        {
            // A null configuration raises ArgumentException naming the parameter, not
            // ArgumentNullException.
            if (clientConfiguration == null)
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", "clientConfiguration");
            }

            // The stored value is passed through Encryption.Decrypt, and the resulting text is
            // parsed as UTC using the sortable "s" pattern, which has the form
            // yyyy-MM-ddTHH:mm:ss.
            var lastTimeOnlineEncryp = Encryption.Decrypt(clientConfiguration.LastTimeOnline);

            var lastTimeOnline = DateTimeConverter.GetUTCDateTime(lastTimeOnlineEncryp, new[] { "s" });

            var logger = Logger.Instance();
            // The decrypted text is logged, not the parsed DateTime.
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetLastTimeOnline", "Last time online date value: " + lastTimeOnlineEncryp, EventKind.Technical, LogLevel.Info);
            return lastTimeOnline;
        }

        /// <summary>
        ///     Gets the time in Munich for determing an add or expired day. It is updated after every login. 
        ///     So it can be a little bit off, but this does not matter at all, because the value transfered from ISPI is granularity of days.
        /// </summary>
        /// <param name="clientConfiguration">The client configuration.</param>
        /// <returns>
        ///     Last time contacted central server.
        /// </returns>
        internal static DateTime GetServerTimeMunich(ClientConfiguration clientConfiguration)
        {
            // Same null rule as GetLastTimeOnline: ArgumentException naming the parameter.
            if (clientConfiguration == null)
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", "clientConfiguration");
            }

            // Decryption and parsing follow the same steps as GetLastTimeOnline, using the "s"
            // pattern for the stored server time.
            var serverTimeEncryp = Encryption.Decrypt(clientConfiguration.ServerTimeMunich);

            var serverTime = DateTimeConverter.GetUTCDateTime(serverTimeEncryp, new[] { "s" });

            var logger = Logger.Instance();
            // The decrypted text is logged, not the parsed value.
            logger?.Log(ICSEventId.ICSNone, "ConfigurationHelper.GetServerTimeMunich", "Server Munich Time value: " + serverTimeEncryp, EventKind.Technical, LogLevel.Info);
            return serverTime;
        }

        private static bool IsValidDrive(DriveInfo driveInfo)
        {
            // Only ready fixed or removable drives are accepted. Network, optical and other drive
            // types are rejected, which makes FindISPIDataPath fall back to the default folder.
            return driveInfo != null
                   && driveInfo.IsReady
                   && (driveInfo.DriveType == DriveType.Fixed
                       || driveInfo.DriveType == DriveType.Removable);
        }
    }
}

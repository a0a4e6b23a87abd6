namespace IXVIVAN.meltaNex.CommonServices.ConstantValues
{
    /// <summary>
    /// Class for constants
    /// </summary>
    internal sealed class Constants
    {
        #region Logging
        /// <summary>
        /// String for constant for the log prefix
        /// </summary>
        public const string LoggingPrefix = "iCS: ";

        /// <summary>
        /// String for constant for log level
        /// </summary>
        public const string LogLevelInfo = "Info";

        /// <summary>
        /// String for constant for log level
        /// </summary>
        public const string LogLevelDebug = "Debug";

        /// <summary>
        /// String for constant for log level
        /// </summary>
        public const string LogLevelWarning = "Warning";

        /// <summary>
        /// String for constant for log level
        /// </summary>
        public const string LogLevelError = "Error";

        /// <summary>
        /// String for constant for log level
        /// </summary>
        public const string LogLevelFatal = "Fatal";
        #endregion Logging

        // ------------ Common Keys for the DeviceConfig (unique key across the registry providers) ------------

        /// <summary>
        /// String for constant for ProductVersion regkey
        /// </summary>
        public const string ProductVersionRegistryKey = "ProductVersion";

        /// <summary>
        /// String for constant for DataVersion  regkey
        /// </summary>
        public const string DataVersionRegistryKey = "DataVersion";

        /// <summary>
        /// String for constant for InstallDate
        /// </summary>
        public const string InstallDateRegistryKey = "InstallDate";

        /// <summary>
        /// String for constant for logging location
        /// </summary>
        public const string LoggingLocationRegistryKey = "LoggingLocation";

        /// <summary>
        /// String for constant for installLocation
        /// </summary>
        public const string InstallLocationRegistryKey = "InstallLocation";

        /// <summary>
        /// String for constant for ApplicationFamily  regkey
        /// </summary>
        public const string ApplicationFamilyKey = "Title";

        /// <summary>
        /// String for constant for ISTAUpdateAvailable regkey
        /// </summary>
        public const string ISTAUpdateAvailableKey = "IstaUpdateAvailable";

        /// <summary>
        /// String for constant for UnpublishedPackages regkey
        /// </summary>
        public const string UnpublishedPackagesKey = "PackagesNotPublished";

        /// <summary>
        /// String for constant for PackagesNotAvailable regkey
        /// </summary>
        public const string AbsentPackagesKey = "PackagesNotAvailable";

        // ------------ Date/Time Formats ------------
        public const string DateTimeFormat = "yyyyMMdd";

        /// <summary>
        /// Separate from DateTimeFormat, which has no separators and is used for stored values.
        /// </summary>
        public const string DisplayDateTimeFormat = "yyyy-MM-dd";

        /// <summary>
        ///  Format yyyyMMddHHmmss used to create error report file names.
        /// </summary>
        public const string DateTimeFormatErrorReport = "yyyyMMddHHmmss";

        /// <summary>
        /// String for constant for ISPI Module Name
        /// </summary>
        public const string MELTANEXModuleName = "MELTANEX";

        /// <summary>
        /// String for constant for ISPI system Name
        /// </summary>
        public const string MELTANEXSystemName = "ISPI Admin Client";

        /// <summary>
        /// String for constant for IXVIVAN ISPI CommonService
        /// </summary>
        public const string CommonServiceName = "IXVIVAN ISPI CommonService";

        #region Conversion, e.g. byte to KB/ MB /GB
        /// <summary>
        /// A scale of KB/byte, KB/b
        /// </summary>
        public const int ScaleBytes = 1024;

        /// <summary>
        /// A scale of KB/bite, KB/B
        /// </summary>
        public const int ScaleBites = 1000;
        #endregion

        /// <summary>
        /// Constant for the number of days of the last event log
        /// </summary>
        public const int LastEventLogDays = 14;
#region OutletProperties

        /// <summary>
        /// Constant for OutletPropClientPWD key for the outlet properties.
        /// </summary>
        public const string OutletPropClientPWD = "PWD";

        /// <summary>
        /// Constant for OutletPropClientPWD for the outlet properties.
        /// </summary>
        public const string OutletPropClientPWDDefault = "";

        /// <summary>
        /// Constant for OutletPropClientLogLevel for the outlet properties.
        /// </summary>
        public const string OutletPropClientLogLevel = "CLIENT_LOG_LEVEL";

        /// <summary>
        /// Constant for OutletPropClientLogLevel for the outlet properties.
        /// </summary>
        public const string OutletPropClientLogLevelDefault = "Info";

        /// <summary>
        /// Constant for OutletPropMaxOfflineDays for the outlet properties.
        /// </summary>
        public const string OutletPropMaxOfflineDays = "MAX_OFFLINE_DAYS";

        /// <summary>
        /// Constant for OutletPropMaxOfflineDays for dealer.
        /// </summary>
        public const int OutletPropMaxOfflineDaysDefault = 14;

        /// <summary>
        /// Constant for OutletPropMaxOfflineDays for ODX/KIS.
        /// </summary>
        public const int MoDMaxOfflineDaysDefault = 200;

        /// <summary>
        /// Constant for OutletPropClientCacheExpiry for the outlet properties.
        /// </summary>
        public const string OutletPropClientCacheExpiry = "CLIENT_CACHE_EXPIRY";

        /// <summary>
        /// Constant for OutletPropClientCacheExpiry for the outlet properties.
        /// </summary>
        public const int OutletPropClientCacheExpiryDefault = 24;

        /// <summary>
        /// Constant for OutletPropLODChunkSize for Line of development for the outlet properties.
        /// </summary>
        public const string OutletPropLODChunkSize = "LOD_CHUNK_SIZE";

        /// <summary>
        /// Constant for OutletPropLODChunkSizeDefault for the outlet properties.
        /// </summary>
        public const int OutletPropLODChunkSizeDefault = 8;

        /// <summary>
        /// Constant for OutletPropLODPollingRate for the outlet properties.
        /// </summary>
        public const string OutletPropLODPollingRate = "LOD_POLLING_RATE";

        /// <summary>
        /// Constant for OutletPropLODPollingRateDefault for the outlet properties.
        /// </summary>
        public const int OutletPropLODPollingRateDefault = 600;
#endregion

        /// <summary>
        /// Constant for meltaNexErrorCode from WebServices
        /// </summary>
        public const string MELTANEXServerErrorCode = "meltaNexErrorCode";

        /// <summary>
        /// Constant for InternalServerErrorCode from WebServices
        /// </summary>
        public const string InternalServerErrorCode = "internalErrorCode";

        // ------------ Check should be online ------------
        /// <summary>
        /// Manufacturer string for constant for Dealer
        /// </summary>
        public const string DealerSpeedUser = "dsproxy:dsproxy";

        /// <summary>
        /// Manufacturer string for constant for ODX user
        /// </summary>
        public const string ManufacturerIXVIVAN = "IXVIVAN";

        /// <summary>
        /// Manufacturer string for constant for KIS user
        /// </summary>
        public const string ManufacturerIXVIVANGroup = "IXVIVANGroup";

        // ------------ Variable Def ------------
        /// <summary>
        /// Constant for the product ISPI
        /// </summary>
        public const string SubjectISPI = "ISPI";

        /// <summary>
        /// Constant for the product ISTA
        /// </summary>
        public const string SubjectISTA = "ISTA";

        /// <summary>
        /// Constant for the product ISTA TS Next
        /// </summary>
        public const string SubjectISTATSNext = "ISTA TS Next";

        #region Registry Keys

        /// <summary>
        /// Constant for base registry key for ISPI 
        /// </summary>
        public const string BaseRegistryKey = @"SOFTWARE\IXVIVAN\ISPI";

        /// <summary>
        /// Constant for base registry key for ISTA TS Next
        /// </summary>
        public const string ISTATSNextRegistryKey = @"SOFTWARE\IXVIVANGroup\ISPI\" + SubjectISTATSNext;

        /// <summary>
        /// Constant for base registry key for _application
        /// </summary>
        public const string ISTARegistryKey = @"SOFTWARE\IXVIVANGroup\ISPI\" + SubjectISTA;

        #endregion

        #region Backup For ISPI Installation

        /// <summary>
        /// Constant for IDActia Log file path
        /// </summary>
        public const string ISIDActiaLogPath = @"C:\ACTIA\Config Soft";

        /// <summary>
        /// Constant for IDAE file path
        /// </summary>
        public const string TestEnvironmentsFile = "Environments.xml";

        /// <summary>
        /// Constant for IDR1 Log file path
        /// </summary>
        public const string ISIDR1SelfTestLogPath = @"Siemens AG\Selftest";

        /// <summary>
        /// Constant for IDR1 Log file path
        /// </summary>
        public const string ISIDR1SelfTestProtocol = "TestProtocol";

        /// <summary>
        /// Constant for IMIBR2 Log file path
        /// </summary>
        public const string IMIBR2SelfTestLogPath = @"T:\logs";

        /// <summary>
        /// Constant for the common ISPI base path
        /// </summary>
        private const string strISPINew = @"IXVIVAN\ISPI";

        /// <summary>
        /// Constant for Common Log file path
        /// </summary>
        public const string CommonLogFilePath = strISPINew + @"\logs\";

        /// <summary>
        /// Constant for Common Configuration file path
        /// </summary>
        public const string CommonConfigsFilePath = strISPINew + @"\config\MELTANEX\" + MELTANEXSystemName;

        /// <summary>
        /// Constant for Common Data file path
        /// </summary>
        public const string CommonDataFilePath = strISPINew + @"\data\MELTANEX\" + MELTANEXSystemName;

        /// <summary>
        /// Constant for Common Temp file path
        /// </summary>
        public const string CommonTempFilePath = strISPINew + @"\temp\MELTANEX\" + MELTANEXSystemName;

        #endregion

        // ------------ Environment Variables ------------
        /// <summary>
        /// Environment Variable ISPIDATA
        /// </summary>
        public const string EnVariableDefDataDrive = "ISPIDATA";

        /// <summary>
        /// Name of the environment variable, not its value.
        /// </summary>
        public const string EnVariableTSMode = "ISPITS";

        /// <summary>
        /// Base file names; a timestamp in DateTimeFormatErrorReport is expected to be added to
        /// form the full name.
        /// </summary>
        public const string ErrorReportFileName = "ErrorReport";
        public const string ErrorReportOnDemandFileName = "ErrorReportOnDemand";

        /// <summary>
        /// Content type for JSON posted to web services, with the charset stated explicitly.
        /// </summary>
        public const string SendDataContentType = "application/json; charset=utf-8";

        public const string LocationBasedParameterUrl = "v1/location-based-parameter";
        /// <summary>
        /// The trailing slash lets an identifier be appended directly, unlike
        /// LocationBasedParameterUrl.
        /// </summary>
        public const string UsageRightsUrl = "v1/usageRights/";
        public const string MockFileExtension = ".mock";
        /// <summary>
        /// Joins parameters into cache keys, so parameter values containing "_" could make two keys
        /// equal.
        /// </summary>
        public const string CacheParamSeparator = "_";
        /// <summary>
        /// Both timeouts are in milliseconds: 300000 is 5 minutes for the call and 360000 is 6
        /// minutes for the result, leaving one minute of margin.
        /// </summary>
        public const int WebserviceCallTimeout = 300000;
        public const int WebserviceResultTimeout = 360000;
        /// <summary>
        /// Certificate name used for activation; the stub name below goes with the mock responses.
        /// </summary>
        public const string ActivationCertificateMoD = "IspiAdminClient";
        public const string ActivationCertificateWebserviceStub = "StubMock";
    }
}

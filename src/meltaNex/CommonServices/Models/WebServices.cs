/*
 * Collects enumerations for download priority, helper tools, authorization results, web service
 * calls and content types. Some have explicit numbers and others rely on declaration order, and
 * that choice decides whether reordering lines changes their values.
 */
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using System.Security;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Declared from ForeGround = 3 down to Low = 0, so the numbers, not the line order, rank the
    /// members.
    /// </summary>
    public enum DownloadPriority
    {
        /// <summary>forgroud priority</summary>
        ForeGround = 3,
        /// <summary>high priority</summary>
        High = 2,
        /// <summary>medium priority</summary>
        Medium = 1,
        /// <summary>low priority</summary>
        Low = 0
    }

    /// <summary>
    /// Shares the numbers of DownloadPriority for Low, Medium and High but has no 3, so casting
    /// ForeGround into this type gives an undefined value.
    /// </summary>
    public enum DownloadPriorizationCategories
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
    /// <summary>
    /// The values 0 to 6 are explicit, so reordering the lines keeps each member's number.
    /// </summary>
    public enum HelperTool
    {
        RefreshData = 0,
        ShowUsageRights = 1,
        ShowConfiguration = 2,
        CreateErrorReport = 3,
        SearchForUpdate = 4,
        HealthCheck = 5,
        DeviceInformations = 6,
    }

    /// <summary>
    /// Authorized is 0, so a default or uninitialized value of this type reads as Authorized.
    /// </summary>
    public enum ISPIAdminAuthState
    {
        Authorized = 0,
        NotAuthorized = 1,
        InvalidCredentials = 2
    }

    /// <summary>
    /// Values are implicit, so adding a member anywhere but the end renumbers every later one.
    /// </summary>
    public enum WebServiceCall
    {
        CreateDeviceUser,
        CreateDeviceUserV06,
        GetOutletsUser,
        Configurations,
        ConfigurationsOutlet,
        ConfigurationsBasic,
        UpdateDevice,
        UpdateDeviceV05,
        UpdateDeviceV06,
        UpdatePackageInfo,
        LogFileUpload,
        ErrorReportOnDemandUpload,
        ConfirmPwd,
        GetAllDealersAllOutletsV05,
        GetObsoletePackages,
        GetPackageListV01,
        GetPackageListV02,
        GetPackageListV06,
        SendInventory,
        LocationBasedParameter,
        GetDynamicPublicKey,
        GetDownloadDevices,
        GetLoDList,
        LoDMetadata,
        LoDResendMetadata,
        LoDChunkUpload,
        IsUserAuthorized,
        SupportedUserServicesV01,
        SupportedDeviceServicesV01,
        GetInventoryPathV01,
        SendInventoryV01,
        SendInventoryV02,
        SendListOfPackagesInSharedStorage,
        GetOutletDataContext,
        GetOutletDataContextV02,
        SendHealthCheckV01,
        SendIcsScan
    }

    /// <summary>
    /// Internal to the assembly, with JSON as 0 and therefore the default value.
    /// </summary>
    enum WebServiceContentType
    {
        JSON,
        PlainText
    }
}

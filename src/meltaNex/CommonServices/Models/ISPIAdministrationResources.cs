/*
 * Lists administration resources, with versioned variants kept side by side, such as
 * GetPackageListV01, V02 and V06. Values are implicit and follow declaration order, so inserting a
 * member renumbers every later one.
 */
using IXVIVAN.meltaNex.CommonServices.Models.Interfaces;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// The names differ in places from WebServiceCall, and the two lists already diverge at
    /// position 3 (UpdateDevice against Configurations), so they do not line up by number.
    /// </summary>
    public enum ISPIAdministrationResources
    {
        CreateDevice,
        CreateDeviceV06,
        GetOutletsForUser,
        UpdateDevice,
        UpdateDeviceV05,
        UpdateDeviceV06,
        LogFileUpload,
        ErrorReportOnDemandUpload,
        ConfirmPwd,
        GetAllDealersAllOutletsV05,
        GetOrHasObsoletePackages,
        GetPackageListV01,
        GetPackageListV02,
        GetPackageListV06,
        LocationBasedParameter,
        DynamicPublicKey,
        SendInventoryV01,
        SendInventoryV02,
        GetDownloadDevices,
        LoD_RequestMetadata,
        LoD_GetMetadata,
        LoD_SendChunk,
        IsUserAuthorized,
        ListAllSupportedUserServicesV01,
        ListAllSupportedDeviceServicesV01,
        GetInventoryPathV01,
        ConfigurationsOutlet,
        ConfigurationsBasic,
        SendListOfPackagesInSharedStorage,
        GetOutletDataContext,
        GetOutletDataContextV02,
        SendHealthCheckV01,
        SendIcsScan
    }
}

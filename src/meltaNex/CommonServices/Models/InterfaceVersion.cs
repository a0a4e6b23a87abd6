/*
 * Defines a closed set of named descriptors, each pairing a WebServiceCall with a cache file name,
 * exposed as static readonly fields. The private constructor and private setters mean no other
 * code can create instances or change their values, so callers choose one of the fields below.
 * Several fields carry identical values yet remain separate objects.
 */
namespace IXVIVAN.meltaNex.CommonServices.Models
{
    public class InterfaceVersion
    {
        /// <summary>
        /// Private so that the static fields are the only instances; the object initializers below
        /// can still reach the private setters because they sit inside the class.
        /// </summary>
        private InterfaceVersion()
        {
        }

        /// <summary>
        /// The web service call this descriptor stands for, fixed by the field initializer that
        /// created the instance.
        /// </summary>
        public WebServiceCall ServiceCall { get; private set; }

        /// <summary>
        /// The name used for a cache file; several entries below set it to string.Empty instead of
        /// a name.
        /// </summary>
        public string CacheFileName { get; private set; }

        /// <summary>
        /// ConfigurationsV0 and Configurations hold the same values, but the class overrides
        /// neither Equals nor ==, so comparing them gives false; code that tests for one entry must
        /// compare against that exact field. The same holds for every V0 pair below.
        /// </summary>
        public static readonly InterfaceVersion ConfigurationsV0 = new InterfaceVersion() { ServiceCall = WebServiceCall.Configurations, CacheFileName = "Outlet" };
        public static readonly InterfaceVersion Configurations = new InterfaceVersion() { ServiceCall = WebServiceCall.Configurations, CacheFileName = "Outlet" };


        public static readonly InterfaceVersion ConfigurationsOutletV0 = new InterfaceVersion() { ServiceCall = WebServiceCall.ConfigurationsOutlet, CacheFileName = "OutletConfiguration" };
        public static readonly InterfaceVersion ConfigurationsOutlet = new InterfaceVersion() { ServiceCall = WebServiceCall.ConfigurationsOutlet, CacheFileName = "OutletConfiguration" };

        public static readonly InterfaceVersion ConfigurationsBasicV0 = new InterfaceVersion() { ServiceCall = WebServiceCall.ConfigurationsBasic, CacheFileName = "ConfigurationBasic" };
        public static readonly InterfaceVersion ConfigurationsBasic = new InterfaceVersion() { ServiceCall = WebServiceCall.ConfigurationsBasic, CacheFileName = "ConfigurationBasic" };



        public static readonly InterfaceVersion GetObsoletePackagesV0 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetObsoletePackages, CacheFileName = "DataObsoletePackageList" };
        public static readonly InterfaceVersion GetObsoletePackages = new InterfaceVersion() { ServiceCall = WebServiceCall.GetObsoletePackages, CacheFileName = "DataObsoletePackageList" };
        public static readonly InterfaceVersion GetAllDealersAllOutletsV05 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetAllDealersAllOutletsV05, CacheFileName = "AllDealersAllOutlets" };

        /// <summary>
        /// Each package list version uses its own WebServiceCall member and its own cache file
        /// name, so the versions never share a cache name.
        /// </summary>
        public static readonly InterfaceVersion GetPackageListV01 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetPackageListV01, CacheFileName = "DataPackageList" };
        public static readonly InterfaceVersion GetPackageListV02 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetPackageListV02, CacheFileName = "DataPackageListV02" };
        public static readonly InterfaceVersion GetPackageListV06 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetPackageListV06, CacheFileName = "DataPackageListV06" };

        public static readonly InterfaceVersion LocationBasedParameterV0 = new InterfaceVersion() { ServiceCall = WebServiceCall.LocationBasedParameter, CacheFileName = "LocationBasedParameters" };
        public static readonly InterfaceVersion LocationBasedParameter = new InterfaceVersion() { ServiceCall = WebServiceCall.LocationBasedParameter, CacheFileName = "LocationBasedParameters" };

        /// <summary>
        /// UpdatePackageInfo and the Send entries further down set CacheFileName to string.Empty,
        /// unlike the query entries around them.
        /// </summary>
        public static readonly InterfaceVersion UpdatePackageInfo = new InterfaceVersion() { ServiceCall = WebServiceCall.UpdatePackageInfo, CacheFileName = string.Empty};

        public static readonly InterfaceVersion SupportedUserServices = new InterfaceVersion() { ServiceCall = WebServiceCall.SupportedUserServicesV01, CacheFileName = "UserServices" };

        public static readonly InterfaceVersion SupportedDeviceServices = new InterfaceVersion() { ServiceCall = WebServiceCall.SupportedDeviceServicesV01, CacheFileName = "DeviceServices" };

        public static readonly InterfaceVersion InventoryPath01 = new InterfaceVersion() { ServiceCall = WebServiceCall.GetInventoryPathV01, CacheFileName = "InventoryPathV01" };

        /// <summary>
        /// SendInventory01 and SendInventory02 differ only in the WebServiceCall member they carry.
        /// </summary>
        public static readonly InterfaceVersion SendInventory01 = new InterfaceVersion() { ServiceCall = WebServiceCall.SendInventoryV01, CacheFileName = string.Empty };
        public static readonly InterfaceVersion SendInventory02 = new InterfaceVersion() { ServiceCall = WebServiceCall.SendInventoryV02, CacheFileName = string.Empty };

        public static readonly InterfaceVersion SendIcsScan = new InterfaceVersion() { ServiceCall = WebServiceCall.SendIcsScan, CacheFileName = string.Empty };

        public static readonly InterfaceVersion SendHealthCheckV01 = new InterfaceVersion() { ServiceCall = WebServiceCall.SendHealthCheckV01, CacheFileName = string.Empty };

        public static readonly InterfaceVersion SendListOfPackagesInSharedStorage = new InterfaceVersion() { ServiceCall = WebServiceCall.SendListOfPackagesInSharedStorage, CacheFileName = string.Empty };
    }
}

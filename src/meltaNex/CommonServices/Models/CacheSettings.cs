/*
 * Holds one fixed cache setting per known web service call and looks them up by call. Each static
 * setting is built once. The private dictionary flattens every setting's WebServiceCalls into
 * call-to-setting pairs, and GetCacheSetting reads from it, adding any parameter suffix on a copy.
 * Static field initializers run in text order, so settingsByCall must stay below the settings it
 * lists; otherwise it would collect null entries and fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  internal static class CacheSettings
  {
    public static CacheSetting GetCacheSetting(WebServiceCall webServiceCall, string[] param = null)
    {
      // Indexing throws KeyNotFoundException for a call that none of the listed settings serves.
      CacheSetting cacheSetting = CacheSettings.settingsByCall[webServiceCall];
      // The mapped instance is shared, so parameters go on a copy for this caller alone.
      if (param != null)
        cacheSetting = cacheSetting.AddParams(param);
      return cacheSetting;
    }

    /// <summary>
    /// The arguments are the file name format, whether to use the XML extension, the served call,
    /// and then any older URLs this cache replaces. Outlet uses nameof, so renaming the field
    /// changes its file name.
    /// </summary>
    public static readonly CacheSetting Outlet = new CacheSetting(nameof (Outlet), true, WebServiceCall.Configurations, "deviceservices/rest/configurations/");
    public static readonly CacheSetting OutletConfiguration = new CacheSetting("OutletConfiguration", false, WebServiceCall.ConfigurationsOutlet);
    public static readonly CacheSetting ConfigurationBasic = new CacheSetting("ConfigurationBasic", false, WebServiceCall.ConfigurationsBasic, "deviceservices/rest/configurations/basic/");
    public static readonly CacheSetting DataObsoletePackageList = new CacheSetting("DataObsoletePackageList", false, WebServiceCall.GetObsoletePackages, "iBeamCentral-device/rest/DistributionTicket/getObsoletePackages/");
    public static readonly CacheSetting AllDealersAllOutlets = new CacheSetting("AllDealersAllOutlets", false, WebServiceCall.GetAllDealersAllOutletsV05);
    public static readonly CacheSetting DataPackageList = new CacheSetting("DataPackageList", true, WebServiceCall.GetPackageListV01, "iBeamCentral-device/rest/DistributionTicket/getPackageList/");
    public static readonly CacheSetting DataPackageListV02 = new CacheSetting("DataPackageListV02", true, WebServiceCall.GetPackageListV02);
    public static readonly CacheSetting DataPackageListV06 = new CacheSetting("DataPackageListV06", true, WebServiceCall.GetPackageListV06);
    public static readonly CacheSetting LocationBasedParameters = new CacheSetting("LocationBasedParameters", true, WebServiceCall.LocationBasedParameter, "deviceservices/rest/location-based-parameter/");
    public static readonly CacheSetting UserServices = new CacheSetting("UserServices", false, WebServiceCall.SupportedUserServicesV01);
    public static readonly CacheSetting DeviceServices = new CacheSetting("DeviceServices", false, WebServiceCall.SupportedDeviceServicesV01);
    public static readonly CacheSetting InventoryPathV01 = new CacheSetting("InventoryPathV01", false, WebServiceCall.GetInventoryPathV01);
    /// <summary>
    /// The {0} in these two names receives the AddParams suffix, so parameters ["123"] turn
    /// TargetOutlet{0} into TargetOutlet_123 and each parameter set gets its own file name.
    /// </summary>
    public static readonly CacheSetting TargetOutlet = new CacheSetting("TargetOutlet{0}", false, WebServiceCall.GetOutletDataContext);
    public static readonly CacheSetting TargetOutletV02 = new CacheSetting("TargetOutletV02{0}", false, WebServiceCall.GetOutletDataContextV02);
    /// <summary>
    /// ToDictionary throws ArgumentException on a repeated key, so two settings serving the same
    /// call would make the type initializer fail and leave every member of CacheSettings unusable.
    /// The array length must equal the number of listed items.
    /// </summary>
    private static readonly Dictionary<WebServiceCall, CacheSetting> settingsByCall = new CacheSetting[14]
    {
      CacheSettings.Outlet,
      CacheSettings.OutletConfiguration,
      CacheSettings.ConfigurationBasic,
      CacheSettings.DataObsoletePackageList,
      CacheSettings.AllDealersAllOutlets,
      CacheSettings.DataPackageList,
      CacheSettings.DataPackageListV02,
      CacheSettings.DataPackageListV06,
      CacheSettings.LocationBasedParameters,
      CacheSettings.UserServices,
      CacheSettings.DeviceServices,
      CacheSettings.InventoryPathV01,
      CacheSettings.TargetOutlet,
      CacheSettings.TargetOutletV02
    }.SelectMany(cacheSetting => cacheSetting.WebServiceCalls.Select(webServiceCall => new KeyValuePair<WebServiceCall, CacheSetting> { Key = webServiceCall, Value = cacheSetting })).ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Repeats, as named constants, the obsolete URL strings passed to the settings above.
    /// </summary>
    private static class KnownObsoleteUrls
    {
      public const string GetPackageListV00 = "iBeamCentral-device/rest/DistributionTicket/getPackageList/";
      public const string GetObsoletePackagesV00 = "iBeamCentral-device/rest/DistributionTicket/getObsoletePackages/";
      public const string LocationBasedParameterV00 = "deviceservices/rest/location-based-parameter/";
      public const string ConfigurationsBasicV00 = "deviceservices/rest/configurations/basic/";
      public const string ConfigurationsV00 = "deviceservices/rest/configurations/";
    }
  }
}

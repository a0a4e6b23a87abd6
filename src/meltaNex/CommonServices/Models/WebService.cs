/*
 * Describes each server endpoint the client calls and builds its URL. A static table holds one
 * template per WebServiceCall, with its HTTP method, service type, subject path, ciphering support
 * and content type. GetWebService copies a template and attaches the environment, the path
 * parameters and the requested ciphering flag. Addresses are built on first read and cached: a
 * service-type prefix joined with the subject path, then the parameters as further segments, then
 * the environment's host in front, each step normally ending in a slash.
 * GetMappedKeysForTimestamps separately maps some current relative addresses to older address
 * forms used as timestamp keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Both constructors are private, so apart from the table's templates every instance is a copy
    /// made by GetWebService.
    /// </summary>
    public class WebService
    {
        #region Fields
        
        // Common endpoints
        private const string WebServiceDeviceServiceIdentifier = "deviceservices/rest/";
        /// <summary>
        /// These prefixes are chosen by ServiceType when the relative address is built. The dsproxy
        /// variants replace the plain user and technical prefixes when IsDealerspeed is true, while
        /// device services have a single prefix.
        /// </summary>
        private const string WebServiceUserServiceIdentifier = "asleoadmin/rest/userservices/";
        private const string WebServiceDsProxyUserServiceIdentifier = "dsproxy/rest/userservices/";
        private const string WebServiceTechnicalServiceIdentifier = "technicalServices/rest/";
        private const string WebServiceDsProxyTechnicalServiceIdentifier = "dsproxy/rest/technicalServices/";
        /// <summary>
        /// Each key must equal its template's Name, because GetWebService looks up by key and
        /// copies Name from the template. A call missing here makes GetWebService throw
        /// KeyNotFoundException. Entries give the subject path either positionally or as the named
        /// address argument; both fill the same parameter. Some paths are shared by different
        /// methods or calls: LoDMetadata posts to device_v05/log_file_meta_data while
        /// LoDResendMetadata puts to it, and UpdateDeviceV06 and SendInventoryV01 both put to
        /// device_v06/.
        /// </summary>
        private static readonly Dictionary<WebServiceCall, WebService> WebServices = new Dictionary<WebServiceCall, WebService>
        {


            {
                WebServiceCall.GetOutletsUser, new WebService(WebServiceCall.GetOutletsUser, HttpMethod.Get, ServiceType.UserService, "user/outlets", ciphering: false)
            },
            {
                WebServiceCall.CreateDeviceUser, new WebService(WebServiceCall.CreateDeviceUser, HttpMethod.Post, ServiceType.UserService, "devices/register/", ciphering: false)
            },
            {
                WebServiceCall.CreateDeviceUserV06, new WebService(WebServiceCall.CreateDeviceUserV06, HttpMethod.Post, ServiceType.UserService, "devices/register_v06/", ciphering: false)
            },
            {
                WebServiceCall.SupportedUserServicesV01, new WebService(WebServiceCall.SupportedUserServicesV01, HttpMethod.Get, ServiceType.UserService, "supported_services_v01", ciphering: false)
            },

            {
                WebServiceCall.Configurations, new WebService(WebServiceCall.Configurations, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/configurations/")
            },
            {
                WebServiceCall.ConfigurationsOutlet, new WebService(WebServiceCall.ConfigurationsOutlet, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/configurations/outlet/")
            },
            {
                WebServiceCall.ConfigurationsBasic, new WebService(WebServiceCall.ConfigurationsBasic, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/configurations/basic/")
            },
            {
                WebServiceCall.UpdateDevice, new WebService(WebServiceCall.UpdateDevice, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "v1/devices/")
            },
            {
                WebServiceCall.UpdateDeviceV05, new WebService(WebServiceCall.UpdateDeviceV05, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v05/")
            },
            {
                WebServiceCall.UpdateDeviceV06, new WebService(WebServiceCall.UpdateDeviceV06, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v06/")
            },
            {
                WebServiceCall.UpdatePackageInfo, new WebService(WebServiceCall.UpdatePackageInfo, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "device_v05/package_update_information")
            },
            {
                WebServiceCall.LogFileUpload, new WebService(WebServiceCall.LogFileUpload, HttpMethod.Post, ServiceType.DeviceService, address: "devices/logfileupload", ciphering: false)
            },
            {
                WebServiceCall.ErrorReportOnDemandUpload, new WebService(WebServiceCall.ErrorReportOnDemandUpload, HttpMethod.Post, ServiceType.DeviceService, address: "client_error_log/upload", ciphering: false)
            },
            {
                WebServiceCall.ConfirmPwd, new WebService(WebServiceCall.ConfirmPwd, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/devices/confirmpw")
            },
            {
                WebServiceCall.SendInventory, new WebService(WebServiceCall.SendInventory, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/headless/register")
            },
            {
                WebServiceCall.LocationBasedParameter, new WebService(WebServiceCall.LocationBasedParameter, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/location-based-parameter")
            },

            {
                WebServiceCall.GetDynamicPublicKey, new WebService(WebServiceCall.GetDynamicPublicKey, HttpMethod.Get, ServiceType.DeviceService, address: "ciphering/getPublicKey", ciphering: false)
            },
            {
                WebServiceCall.GetDownloadDevices, new WebService(WebServiceCall.GetDownloadDevices, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "outlet/v1/getDownloadDevices")
            },

            {
                WebServiceCall.GetLoDList, new WebService(WebServiceCall.GetLoDList, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "device_v05/log_file_requests")
            },
            {
                WebServiceCall.LoDMetadata, new WebService(WebServiceCall.LoDMetadata, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "device_v05/log_file_meta_data")
            },
            {
                WebServiceCall.LoDResendMetadata, new WebService(WebServiceCall.LoDResendMetadata, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v05/log_file_meta_data")
            },
            {
                WebServiceCall.SendHealthCheckV01, new WebService(WebServiceCall.SendHealthCheckV01, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v05/health_check_v01")
            },
            {
                WebServiceCall.LoDChunkUpload, new WebService(WebServiceCall.LoDChunkUpload, HttpMethod.Post, ServiceType.DeviceService, address: "device_v05/upload_log_file_part", ciphering: false)
            },

            {
                WebServiceCall.SupportedDeviceServicesV01, new WebService(WebServiceCall.SupportedDeviceServicesV01, HttpMethod.Get, ServiceType.DeviceService, "supported_services_v01", ciphering: false)
            },

            {
                WebServiceCall.GetInventoryPathV01, new WebService(WebServiceCall.GetInventoryPathV01, HttpMethod.Get, ServiceType.DeviceService, "inventory_v01", ciphering: true)
            },
            {
                WebServiceCall.SendInventoryV01, new WebService(WebServiceCall.SendInventoryV01, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v06/")
            },
            {
                WebServiceCall.SendInventoryV02, new WebService(WebServiceCall.SendInventoryV02, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v07/")
            },
            {
                WebServiceCall.SendIcsScan, new WebService(WebServiceCall.SendIcsScan, HttpMethod.Put, ServiceType.DeviceService, ciphering: false, address: "device/ics_scan_inv_v01/")
            },
            {
                WebServiceCall.SendListOfPackagesInSharedStorage, new WebService(WebServiceCall.SendListOfPackagesInSharedStorage, HttpMethod.Put, ServiceType.DeviceService, ciphering: true, address: "device_v05/shared_storage_v01")
            },

            {
                WebServiceCall.GetAllDealersAllOutletsV05, new WebService(WebServiceCall.GetAllDealersAllOutletsV05, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "device_v05/all_dealer_all_outlets")
            },

            {
                WebServiceCall.GetPackageListV01, new WebService(WebServiceCall.GetPackageListV01, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/DistributionTicket/getPackageList")
            },
            {
                WebServiceCall.GetPackageListV02, new WebService(WebServiceCall.GetPackageListV02, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v2/DistributionTicket/getPackageList")
            },
            {
                WebServiceCall.GetPackageListV06, new WebService(WebServiceCall.GetPackageListV06, HttpMethod.Get, ServiceType.DeviceService, ciphering: true, address: "package_list_v06")
            },
            {
                WebServiceCall.GetObsoletePackages, new WebService(WebServiceCall.GetObsoletePackages, HttpMethod.Post, ServiceType.DeviceService, ciphering: true, address: "v1/DistributionTicket/getObsoletePackages")
            },

            {
                WebServiceCall.IsUserAuthorized, new WebService(WebServiceCall.IsUserAuthorized, HttpMethod.Get, ServiceType.TechnicalService, "userinfo/isIspiAdmin", contentType: WebServiceContentType.PlainText, ciphering: false)
            },
            {
                WebServiceCall.GetOutletDataContext, new WebService(WebServiceCall.GetOutletDataContext, HttpMethod.Get, ServiceType.DeviceService, "v1/targetoutlet/", ciphering: true)
            },
            {
                WebServiceCall.GetOutletDataContextV02, new WebService(WebServiceCall.GetOutletDataContextV02, HttpMethod.Get, ServiceType.DeviceService, "v2/targetoutlet/", ciphering: true)
            },
        };
        /// <summary>
        /// Dictionary with values that need to be mapped with the timestamp values that are kept on dictionary with key the values contained in the other dictionary
        /// For example the values in webServicesWithTimestamps dictionary need to be mapped on dictionary with key the values under each Key(string) on dictionary timestamp
        /// </summary>
        private static Dictionary<string, IEnumerable<string>> webServicesWithTimestamps = new Dictionary<string, IEnumerable<string>>
        {
            { 
                "deviceservices/rest/v2/DistributionTicket/getPackageList/", 
                new List<string>
                {
                    "iBeamCentral-device/rest/DistributionTicket/getPackageList/", 
                    "deviceservices/rest/v1/DistributionTicket/getPackageList/"
                }
            },
            {
                "deviceservices/rest/v1/DistributionTicket/getObsoletePackages/",
                new List<string>
                {
                    "iBeamCentral-device/rest/DistributionTicket/getObsoletePackages/"
                }
            },
            {
                "deviceservices/rest/v1/location-based-parameter/",
                new List<string>
                {
                    "deviceservices/rest/location-based-parameter/"
                }
            },
            {
                "deviceservices/rest/v1/configurations/basic/",
                new List<string>
                {
                    "deviceservices/rest/configurations/basic/"
                }
            },
            {
                "deviceservices/rest/v1/configurations/",
                new List<string>
                {
                    "deviceservices/rest/configurations/"
                }
            },
        };
        #endregion
        #region Properties

        /// <summary>
        /// Key of the template this instance was copied from; none of the address-building methods
        /// read it.
        /// </summary>
        internal WebServiceCall Name { get; private set; }

        /// <summary>
        /// Selects both the path prefix and which Environment host is used, and together with
        /// Environment decides IsDealerspeed.
        /// </summary>
        internal ServiceType WebServiceType { get; private set; }

        /// <summary>
        /// Subject path placed after the prefix, taken as given in the table, with or without a
        /// trailing slash; JoinPaths and AddClosingSlash handle both cases.
        /// </summary>
        internal string WebServiceSubjectAddress { get; private set; }

        /// <summary>
        /// Assigned only in GetWebService. When null, GetHostAddress yields an empty host and
        /// IsDealerspeed is false.
        /// </summary>
        internal Environment Environment { get; private set; }

        /// <summary>
        /// Device services never use the proxy prefix, even when the environment reports
        /// IsDealerspeed. A null Environment also yields false.
        /// </summary>
        internal bool IsDealerspeed => Environment != null && Environment.IsDealerspeed
                                       && (WebServiceType == ServiceType.UserService || WebServiceType == ServiceType.TechnicalService);

        /// <summary>
        /// Path segments appended in order after the subject path. Through GetWebService this is an
        /// empty array when the caller passes none, and null only if null is passed explicitly.
        /// </summary>
        internal string[] Parameters { get; private set; }

        /// <summary>
        /// Prefixes each parameter with an underscore and concatenates them, so parameters 123 and
        /// 456 give _123_456. Null or empty Parameters give an empty string.
        /// </summary>
        internal string AllParameters
        {
            get
            {
                var parameters = string.Empty;

                if (Parameters != null)
                {
                    foreach (var parameter in Parameters)
                    {
                        parameters += "_" + parameter;
                    }
                }
                return parameters;
            }
        }

        /// <summary>
        /// HTTP verb from the table entry; it is readonly, so every copy keeps its template's verb.
        /// </summary>
        internal readonly HttpMethod WebServiceMethodType;

        /// <summary>
        /// Taken from the table entry. It caps Ciphering, so a caller cannot switch ciphering on
        /// for an endpoint listed with ciphering: false.
        /// </summary>
        internal readonly bool SupportsCiphering;

        /// <summary>
        /// The effective flag is the caller's request AND table support. LogFileUpload requested
        /// with ciphering still reports false, and ConfigurationsBasic reports false when
        /// GetWebService is called with the default false.
        /// </summary>
        internal bool Ciphering
        {
            get
            {
                return _ciphering && SupportsCiphering;
            }
            private set { _ciphering = value; }
        }

        /// <summary>
        /// Holds the caller's request as given; read it only through Ciphering, which applies the
        /// SupportsCiphering cap.
        /// </summary>
        private bool _ciphering;
        
        private string _relativeWebServiceAddressWithoutParameters;

        /// <summary>
        /// Computed once per instance on first read. Environment and Parameters are assigned only
        /// in GetWebService's object initializer, which runs before any caller can read this, so
        /// the cached value matches them.
        /// </summary>
        internal string RelativeWebServiceAddressWithoutParameters => _relativeWebServiceAddressWithoutParameters ?? (_relativeWebServiceAddressWithoutParameters = GetRelativeWebServiceAddressWithoutParameters());

        private string _relativeWebServiceAddress;

        /// <summary>
        /// Reads RelativeWebServiceAddressWithoutParameters, so the first read here also fills that
        /// cache.
        /// </summary>
        internal string RelativeWebServiceAddress => _relativeWebServiceAddress ?? (_relativeWebServiceAddress = GetRelativeWebServiceAddress());

        private string _fullWebServiceAddress;

        /// <summary>
        /// Reads RelativeWebServiceAddress, so the first read of the full address fills all three
        /// address caches.
        /// </summary>
        public string FullWebServiceAddress => _fullWebServiceAddress ?? (_fullWebServiceAddress = GetFullWebServiceAddress());

        /// <summary>
        /// Defaults to JSON in the constructor; in the table only IsUserAuthorized sets PlainText.
        /// </summary>
        internal WebServiceContentType ContentType { get; }

        #endregion


        /// <summary>
        /// Builds the static table's templates only. The ciphering argument sets SupportsCiphering,
        /// not the caller's request, and Environment and Parameters stay null here.
        /// </summary>
        private WebService(WebServiceCall webServiceCall, HttpMethod webServiceMethod, ServiceType webServiceType, string address, bool ciphering = true, WebServiceContentType contentType = WebServiceContentType.JSON)
        {	
            Name = webServiceCall;
            WebServiceType = webServiceType;
            WebServiceSubjectAddress = address;
            WebServiceMethodType = webServiceMethod;
            SupportsCiphering = ciphering;
            ContentType = contentType;
        }

        /// <summary>
        /// Copy constructor that creates an instance of webservice with all the necessary properties except Parameters and Environemt. These properties need to be added after by the caller
        /// </summary>
        /// <param name="webService"></param>
        private WebService(WebService webService)
        {
            // The address caches are not copied, so each copy builds its addresses from its own
            // Environment and Parameters.
            Name = webService.Name;
            WebServiceType = webService.WebServiceType;
            WebServiceSubjectAddress = webService.WebServiceSubjectAddress;
            WebServiceMethodType = webService.WebServiceMethodType;
            SupportsCiphering = webService.SupportsCiphering;
            ContentType = webService.ContentType;
        }

        #region Methods
        /// <summary>
        /// Returns the older address forms under which timestamps for this address may be stored,
        /// keeping the partner and outlet suffix. With dPNr 12 and outletNr 34,
        /// deviceservices/rest/v1/configurations/basic/12/34/ is trimmed to
        /// deviceservices/rest/v1/configurations/basic/. That key is found in the map and yields
        /// deviceservices/rest/configurations/basic/12/34/. Addresses whose trimmed form is not a
        /// key, such as one lacking the keys' trailing slash, give an empty list.
        /// </summary>
        internal static IEnumerable<string> GetMappedKeysForTimestamps(string webSrvRelAddress, string dPNr, string outletNr)
        {
            // Null, empty and whitespace-only addresses return an empty list without any lookup.
            if (string.IsNullOrWhiteSpace(webSrvRelAddress))
            {
                return new List<string>();
            }
            
            // Need to remove distributionPartner and Outlet from web service address in order to match the mapped keys
            var webServiceTrimmed = TrimDPAndOutletFromWebServiceAddress(webSrvRelAddress, dPNr, outletNr);

            try
            {
                // The lookup is an exact, case-sensitive match on the trimmed string. The result
                // is a lazy sequence, so each Replace runs when the caller enumerates it, after
                // this try block has returned.
                return webServicesWithTimestamps.TryGetValue(webServiceTrimmed, out IEnumerable<string> mappedKeys) ? 
                    mappedKeys.Select(mappedKey => webSrvRelAddress.Replace(webServiceTrimmed, mappedKey)) :
                    new List<string>();
            }
            catch (ArgumentNullException ane)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(WebService) + "." + nameof(GetMappedKeysForTimestamps), ane.Message,
                    EventKind.Technical, LogLevel.Error, ane);
                throw;
            }
        }

        /// <summary>
        /// Strips a trailing dPNr/outletNr/ from the address using an ordinal match, so abc/12/34/
        /// with 12 and 34 becomes abc/. The suffix includes the final slash, so abc/12/34 comes
        /// back unchanged. A null number interpolates as empty, giving a suffix such as /34/.
        /// </summary>
        private static string TrimDPAndOutletFromWebServiceAddress(string webSrvRelAddress, string dPNr, string outletNr)
        {
            var dpOutletStr = $"{dPNr}/{outletNr}/";
            try
            {
                return webSrvRelAddress.EndsWith(dpOutletStr, StringComparison.Ordinal)
                    ? webSrvRelAddress.Substring(0, webSrvRelAddress.Length - dpOutletStr.Length)
                    : webSrvRelAddress;
            }
            catch (ArgumentNullException ane)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(WebService) + "." + nameof(TrimDPAndOutletFromWebServiceAddress), ane.Message,
                    EventKind.Technical, LogLevel.Error, ane);
                throw;
            }
        }

        /// <summary>
        /// Returns a fresh copy of the template, so per-call Environment, Parameters, ciphering
        /// request and cached addresses never touch the shared static entries. Ciphering defaults
        /// to off and is still capped by SupportsCiphering. Strings passed in param become path
        /// segments in that order.
        /// </summary>
        internal static WebService GetWebService(WebServiceCall name, Environment environment, bool ciphering = false, params string[] param)
        {
            return new WebService(WebServices[name])
            {
                Environment = environment,
                Parameters = param,
                Ciphering = ciphering
            };
        }

        /// <summary>
        /// GetOutletsUser outside Dealerspeed joins asleoadmin/rest/userservices/ with user/outlets
        /// and stays without a trailing slash because it ends with outlets. ConfigurationsBasic
        /// gives deviceservices/rest/v1/configurations/basic/.
        /// </summary>
        private string GetRelativeWebServiceAddressWithoutParameters()
        {
            var relativeWebServiceAddress = string.Empty;

            // A ServiceType not listed leaves the prefix empty, and JoinPaths then puts a leading
            // slash before the subject path.
            switch (WebServiceType)
            {

                case ServiceType.UserService:
                    relativeWebServiceAddress = IsDealerspeed ? WebServiceDsProxyUserServiceIdentifier : WebServiceUserServiceIdentifier;
                    break;

                case ServiceType.DeviceService:
                    relativeWebServiceAddress = WebServiceDeviceServiceIdentifier;
                    break;

                case ServiceType.TechnicalService:
                    relativeWebServiceAddress = IsDealerspeed ? WebServiceDsProxyTechnicalServiceIdentifier : WebServiceTechnicalServiceIdentifier;
                    break;
            }

            relativeWebServiceAddress = JoinPaths(relativeWebServiceAddress, WebServiceSubjectAddress);
            return AddClosingSlash(relativeWebServiceAddress);
        }

        /// <summary>
        /// Parameters are first joined among themselves and then appended, so ConfigurationsOutlet
        /// with 12 and 34 gives deviceservices/rest/v1/configurations/outlet/12/34/. Null or empty
        /// Parameters make the inner JoinPaths return null, which the outer call skips, leaving the
        /// parameterless address.
        /// </summary>
        private string GetRelativeWebServiceAddress()
        {
            var relativeWebServiceAddress = RelativeWebServiceAddressWithoutParameters;
            relativeWebServiceAddress = JoinPaths(relativeWebServiceAddress, JoinPaths(Parameters));
            return AddClosingSlash(relativeWebServiceAddress);
        }

        /// <summary>
        /// The host is placed in front, with a slash inserted only when the host does not already
        /// end with one. With no Environment the host is empty and the result starts with a slash.
        /// </summary>
        private string GetFullWebServiceAddress()
        { 
            return AddClosingSlash(JoinPaths(GetHostAddress(), RelativeWebServiceAddress));
        }       
       
        /// <summary>
        /// User and technical services share ServerAddressBuslogik, while device services use
        /// ServerAddressServices. A missing Environment or an unlisted type yields an empty string.
        /// </summary>
        private string GetHostAddress()
        {
            var hostAddress = string.Empty;

            if (Environment != null)
            {
                switch (WebServiceType)
                {
                    case ServiceType.UserService:
                    case ServiceType.TechnicalService:
                        hostAddress = Environment.ServerAddressBuslogik;
                        break;
                    case ServiceType.DeviceService:
                        hostAddress = Environment.ServerAddressServices;
                        break;
                    default:
                        return string.Empty;
                }
            }
            return hostAddress;
        }

        /// <summary>
        /// Inserts a slash only where the text so far does not already end with one, and keeps a
        /// later segment's own leading slash, so a/ plus /b gives a//b. The first element is taken
        /// verbatim and later null elements are skipped. Later empty or whitespace elements become
        /// the literal &lt;empty&gt;, so ("a", "", "b") gives a/&lt;empty&gt;/b. A null or empty
        /// array returns null.
        /// </summary>
        internal static string JoinPaths(params string[] paths)
        {
            if (paths == null || !paths.Any())
                return null;
            try
            {
                var result = paths.First();

                foreach (var path in paths.Skip(1).Where(path => path != null))
                {
                    if (!result.EndsWith("/", StringComparison.Ordinal))
                        result += "/";
                    // Without this substitution a blank segment would vanish, because the next
                    // segment would follow the slash already added; <empty> keeps its position
                    // visible in the path.
                    result += string.IsNullOrWhiteSpace(path) ? "<empty>" : path;
                }

                return result;
            }
            catch (InvalidOperationException ioe)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0001, nameof(WebService) + "." + nameof(JoinPaths), ioe.Message, EventKind.Technical, LogLevel.Error, ioe);
                throw;
            }
            catch (ArgumentNullException ane)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(WebService) + "." + nameof(JoinPaths), ane.Message,
                    EventKind.Technical, LogLevel.Error, ane);
                throw;
            }
        }

        /// <summary>
        /// Adds a trailing slash unless the address is null or empty, already ends with a slash, or
        /// ends with outlets in any letter case. So .../user/outlets stays bare while
        /// .../user/outlets/12 becomes .../user/outlets/12/.
        /// </summary>
        private static string AddClosingSlash(string address)
        {
            return (!string.IsNullOrEmpty(address) && !address.EndsWith("/", StringComparison.Ordinal) && 
                    !address.EndsWith("outlets", StringComparison.OrdinalIgnoreCase)) ? address + "/" : address;
        }
        #endregion
    }
}

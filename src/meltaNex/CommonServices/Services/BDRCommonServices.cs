/*
 * Provides the BDR implementation of the common services as a single process-wide instance that
 * authenticates every outgoing HTTP request with a JSON web token header and a client certificate.
 * CreateInstance gets the certificate from the user's certificate store or from base64 PFX data.
 * The constructor then stores the session values, starts a one-second timer that watches the
 * certificate's expiry, and downloads the usage rights and the package list, which later calls
 * return from cache. Location-based parameter lookups download the parameter list again on each
 * call and match it against the configured outlet's country and the environment. Many base-class
 * members that have no BDR meaning throw a "Not supported for BDR" exception.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Text;
using System.Threading;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    /// <summary>
    /// Only one instance can exist, reached through Instance after a successful CreateInstance
    /// call, and every web request it builds goes through CreateSecureWebRequest.
    /// </summary>
    public class BDRCommonServices : BaseCommonServices
    {
        /// <summary>
        /// Set to true as the last step of the constructor and never reset, so
        /// IsThisDeviceRegistered reports true for any instance that finished construction.
        /// </summary>
        private bool _isValid;
        private IWebProxy _iwebProxy;

        /// <summary>
        /// A private property for LocationBasedParamterList that has this class as parent.
        /// This property get the locationBasedParameterList and is not synchronized!
        /// </summary>
        private LocationBasedParameterList LocationBasedParameterList { get; set; }

        /// <summary>
        /// Lock object for both CreateInstance overloads, so two threads cannot both pass the null
        /// check and each build an instance.
        /// </summary>
        private static readonly object obj = new object();
        /// <summary>
        /// Guards reads of the client configuration in GetClientConfiguration; recursion is
        /// allowed, so a thread already holding the lock can enter it again.
        /// </summary>
        private static readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Volatile, so a thread reading Instance outside the lock sees the reference only after
        /// the object assigned inside CreateInstance is fully constructed.
        /// </summary>
        private static volatile BDRCommonServices _instance;
        private readonly string _environment;
        private readonly string _environmentUrl;
        /// <summary>
        /// Stays null until the internal ClientConfiguration setter assigns it.
        /// </summary>
        private ClientConfiguration _clientConfiguration;

        private string SessionId { get; }

        private string UserId { get; }

        private string OrganizationId { get; }

        private X509Certificate2 Certificate { get; }

        private string JSONWebToken { get; }

        #region Constructor / Destructor / GetInstance()

        /// <summary>
        /// Private constructor for singelton access
        /// </summary>
        private BDRCommonServices(string environment, string environmentUrl, string sessionId, string userId, string organizationId, string jsonWebToken, X509Certificate2 certificate)
        {
            // Each required value is checked before anything is stored. A null or empty string, or
            // a null certificate (as the keystore lookup returns when nothing matches), ends
            // construction with ArgumentException and leaves Instance unset.
            if (string.IsNullOrEmpty(environment)) { throw new ArgumentException(@"Invalid argument provided", nameof(environment)); };
            if (string.IsNullOrEmpty(environmentUrl)) { throw new ArgumentException(@"Invalid argument provided", nameof(environmentUrl)); };
            if (string.IsNullOrEmpty(sessionId)) { throw new ArgumentException(@"Invalid argument provided", nameof(sessionId)); };
            if (string.IsNullOrEmpty(userId)) { throw new ArgumentException(@"Invalid argument provided", nameof(userId)); };
            if (string.IsNullOrEmpty(organizationId)) { throw new ArgumentException(@"Invalid argument provided", nameof(organizationId)); };
            if (string.IsNullOrEmpty(jsonWebToken)) { throw new ArgumentException(@"Invalid argument provided", nameof(jsonWebToken)); };
            if (certificate == null) { throw new ArgumentException(@"Invalid argument provided", nameof(certificate)); };

            _environment = environment;
            _environmentUrl = environmentUrl + @"/";
            SessionId = sessionId;
            UserId = userId;
            OrganizationId = organizationId;
            JSONWebToken = jsonWebToken;
            Certificate = certificate;

            // NotAfter is the last moment the certificate is valid, expressed in local time, which
            // matches the DateTime.Now comparison in TimerTask.
            _certExpirationDate = Certificate.NotAfter;

            // The timer's due time is zero, so the first expiry check runs at once on a
            // thread-pool thread, possibly before the constructor has finished.
            StartTimer();

            // Order matters: both downloads go through CreateSecureWebRequest, which needs the
            // URL, token and certificate assigned above. A failed download throws out of the
            // constructor, so Instance is not set and CreateInstance can be called again.
            usageRightsJSON = LoadUsageRights();
            // packageList is still null here, so FindPackageList downloads and caches the list;
            // later calls return the cached text.
            packageList = FindPackageList();

            _isValid = true;
        }

        /// <summary>
        /// Start timer to watch certificate expiration
        /// </summary>
        private void StartTimer()
        {
            // With a period of TIMER (1000 ms), the expiry is checked once a second for as long as
            // the timer lives.
            TimerCallback TimerDelegate = new TimerCallback(TimerTask);
            // Keeping the timer in a field holds a reference to it, and TimerTask disposes it
            // through the same field.
            timerObject = new Timer(TimerDelegate, null, 0, TIMER);
        }

        /// <summary>
        /// Timer task that checks the certificate expiration
        /// </summary>
        private void TimerTask(Object obj)

        {
            // Example: with NotAfter at 12:00:00, a tick at 11:59:59 does nothing, and the first
            // tick at or after 12:00:00 stops the timer and raises the expiry handling.
            if (System.DateTime.Now.CompareTo(_certExpirationDate) >= 0)
            {
                // The timer is disposed before OnCertificateExpired is called, so further ticks
                // are stopped.
                timerObject.Dispose();
                OnCertificateExpired();
                return;
            }
        }

        /// <summary>
        /// Null until a CreateInstance call completes; reads take no lock.
        /// </summary>
        public static BDRCommonServices Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }

        /// <summary>
        /// Looks up the client certificate in the current user's personal store by subject
        /// distinguished name and creates the instance with it.
        /// </summary>
        public static void CreateInstance(string environment, string environmentLocation, string sessionId, string userId, string organizationId, string jsonWebToken, WindowsKeyStoreCertificate certificateName)
        {
            // Checking outside the lock fails fast without contention. The check is repeated
            // inside the lock because another thread may have finished creating the instance in
            // between.
            if (Instance != null)
            {
                throw new CommonServiceException("Only one instance of BDR is allowed");
            }

            lock (obj)
            {
                if (Instance != null)
                {
                    throw new CommonServiceException("Only one instance of BDR is allowed");
                }

                // An empty certificate name is rejected before the store is searched.
                if (string.IsNullOrEmpty(certificateName.ToString()))
                {
                    throw new ArgumentException("Invalid certificate provided", nameof(certificateName));
                }

                // Returns null when no certificate matches; the constructor then throws
                // ArgumentException for the certificate.
                X509Certificate2 clientCertificate = BDRCommonServices.GetCertificateFromKeystore(certificateName);
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.GetInstance", $"Initializing BDR services",
                    EventKind.Technical, LogLevel.Info);

                BDRCommonServices.Instance = new BDRCommonServices(environment, environmentLocation, sessionId, userId,
                    organizationId, jsonWebToken,
                    clientCertificate);
            }
        }

        /// <summary>
        /// Builds the client certificate from base64 PFX data instead of the certificate store, and
        /// otherwise follows the same locking and creation steps as the other overload.
        /// </summary>
        public static void CreateInstance(string environment, string environmentLocation, string sessionId, string userId, string organizationId, string jsonWebToken, Base64Certificate base64Certificate)
        {
            if (Instance != null)
            {
                throw new CommonServiceException("Only one instance of BDR is allowed");
            }

            lock (obj)
            {
                if (Instance != null)
                {
                    throw new CommonServiceException("Only one instance of BDR is allowed");
                }

                if (string.IsNullOrEmpty(base64Certificate.ToString()))
                {
                    throw new ArgumentException("Invalid certificate provided", nameof(base64Certificate));
                }

                // Convert.FromBase64String throws FormatException for text that is not valid
                // base64. That exception is not caught here and leaves Instance unset. The decoded
                // PFX is then opened with the session id as its password.
                byte[] pfxdata = Convert.FromBase64String(base64Certificate.ToString());
                // DefaultKeySet keeps the private key in the default key store for the user, so it
                // stays usable for TLS client authentication. The constructor imports as Import
                // does; Mono refuses Import on an existing certificate.
                X509Certificate2 clientCertificate = new X509Certificate2(pfxdata, sessionId, X509KeyStorageFlags.DefaultKeySet);

                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.GetInstance", $"Initializing BDR services",
                    EventKind.Technical, LogLevel.Info);

                BDRCommonServices.Instance = new BDRCommonServices(environment, environmentLocation, sessionId, userId,
                    organizationId, jsonWebToken,
                    clientCertificate);
            }
        }

        #endregion Constructor / Destructor / GetInstance()

        public override string Environment { get { return _environment; } }

        public override string EnvironmentUrl { get { return _environmentUrl; } }

        public override bool IsTerminalServerModeActive { get { return false; } }

        /// <summary>
        /// These two properties throw NotSupportedException directly, unlike the methods that wrap
        /// it in CommonServiceException, so callers must catch the matching type.
        /// </summary>
        public override string SharedStoragePath { get { throw new NotSupportedException("Not supported for BDR"); } }

        public override string DefaultSharedStoragePath { get { throw new NotSupportedException("Not supported for BDR"); } }

        /// <summary>
        /// Members without a BDR counterpart throw CommonServiceException wrapping a
        /// NotSupportedException.
        /// </summary>
        public override string FindISPIDataPath()
        { throw new CommonServiceException("Not supported for BDR", new NotSupportedException()); }

        #region usageRights

        /// <summary>
        /// Private variable for packageList
        /// </summary>
        private string packageList;

        /// <summary>
        /// Private variable for usageRightsJSON in string format
        /// </summary>
        private string usageRightsJSON;

        /// <summary>
        /// Captured once from the certificate in the constructor; TimerTask compares the current
        /// time against it.
        /// </summary>
        private readonly DateTime _certExpirationDate;
        /// <summary>
        /// Timer period in milliseconds.
        /// </summary>
        private const int TIMER = 1000;
        private Timer timerObject;

        /// <summary>
        /// Parses the cached usage-rights JSON on each read instead of keeping a parsed object. It
        /// returns null when no JSON is cached, for example when the server gave no response
        /// stream.
        /// </summary>
        public UsageRightsContainer UsageRightsContainer
        {
            get
            {
                if (!string.IsNullOrEmpty(usageRightsJSON))
                {
                    return SerializationJSON.DeserializeJSON<UsageRightsContainer>(usageRightsJSON);
                }
                return null;
            }
        }

        public override ClientConfiguration ClientConfiguration
        {
            get
            {
                // Reads go through GetClientConfiguration under the shared read lock.
                return GetClientConfiguration();
            }
            internal set
            {
                // The value is stored only when SecureAccessHelper permits the calling assembly;
                // otherwise the assignment is silently ignored.
                if (SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
                {
                    _clientConfiguration = value;
                }
            }
        }

        public override ConfigurationBasic ConfigurationBasic
        {
            get
            {
                // Taken from the usage rights, which are parsed again on each read.
                return UsageRightsContainer.ConfigurationBasic;
            }

            // Assignments are discarded, so the value always comes from the usage rights.
            protected internal set
            { }
        }

        public override bool IsActualEnvironmentDealerSpeed
        {
            get
            {
                return false;
            }
        }

        public override string GetAllDealersAllOutlets()
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override IList<DistributionPartner> GetAllDealersAllOutletsTyped()
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override string ISPIProcessServicesURL
        { get; }

        public override DateTime LastTimeOnline
        {
            get
            {
                // Returns the current time on every read, so the last online time always reads as
                // now.
                return DateTime.Now;
            }
        }

        public override string MasterISPIProcessServicesURL
        { get; }

        public override NetworkCredential NetworkCredentials
        { get; }

        public override IWebProxy Proxy
        {
            get { return _iwebProxy; }
            set { _iwebProxy = value; }
        }

        /// <summary>
        /// Derived from the current client configuration on each read.
        /// </summary>
        public override DateTime ServerTimeMunich { get { return ConfigurationHelper.GetServerTimeMunich(ClientConfiguration); } }

        public override void ExecuteIAPSetup(Uri[] urls, bool restart)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override void ExecuteIAPSetup(Uri[] urls, string arguments, bool restart)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        /// <summary>
        /// The constructor calls this method; being sealed, it cannot be changed by any subclass.
        /// </summary>
        public sealed override string FindPackageList()
        {
            try
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.FindPackageList", $"Enter", EventKind.Technical,
                    LogLevel.Debug);

                // Once a non-empty list is cached, no further request is made.
                if (!string.IsNullOrEmpty(packageList))
                {
                    return packageList;
                }

                // The stream is closed once read, which hands the connection back for the next
                // request.
                var response = (HttpWebResponse)GetSecureWebRequest(EnvironmentUrl + "v1/packages/", false).GetResponse();

                // A null stream returns empty text and leaves packageList unset, so the next call
                // tries the download again.
                var responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    return string.Empty;
                }
                var stream = new StreamReader(responseStream, Encoding.UTF8);
                // Stored before returning, so FindPackageListTyped and later calls use the same
                // text.
                packageList = stream.ReadToEnd();
                responseStream.Close();

                return packageList;
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                // Any exception other than CommonServiceException, such as the WebException that
                // GetResponse throws for an HTTP error status, is logged and wrapped with ICS0133.
                // A CommonServiceException from the request helpers passes through unchanged.
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.FindPackageList", ex.ToString(), EventKind.Technical,
                    LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                // Runs on every exit, including the cached early return and thrown errors.
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.FindPackageList", $"Exit", EventKind.Technical,
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Works only from the cached packageList text and never downloads. An empty container is
        /// returned when nothing is cached or when the JSON parses to null.
        /// </summary>
        public override DataPackageList FindPackageListTyped()
        {
            var dataPackageList = new DataPackageList();
            if (string.IsNullOrEmpty(packageList))
            {
                return dataPackageList;
            }
            var result = SerializationJSON.DeserializeJSON<List<DataPackage>>(packageList);
            if (result == null)
            {
                return dataPackageList;
            }
            
            dataPackageList.DataPackageItems = result;
            return dataPackageList;
        }
        #endregion usageRights

        #region LocationBasedParameterList

        /// <summary>
        /// This method returns the value for the given nameSpace/parameterName combination based on the locationBasedParameterList.
        /// If there's no match string.empty is the result.
        /// </summary>
        public override string GetLocationBasedParameterValue(string nameSpace, string parameterName)
        {
            try
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.GetLocationBasedParameterValue", $"Enter", EventKind.Technical,
                    LogLevel.Debug);
                // Both arguments are validated first. The resulting ArgumentException is logged
                // with ICS0123 by the first handler below and rethrown unchanged.
                if (string.IsNullOrEmpty(nameSpace))
                {
                    throw new ArgumentException(
                            ICSEventId.ICS0123.ToText() + @" Cannot be null or empty: ",
                            nameof(nameSpace));
                }

                if (string.IsNullOrEmpty(parameterName))
                {
                    throw new ArgumentException(
                        ICSEventId.ICS0123.ToText() + @" Cannot be null or empty: ",
                        nameof(parameterName));
                }

                // Each lookup reloads the parameter list from the server before searching it.
                return InternalGetLocationBasedParameterValue(nameSpace, parameterName,
                    InterfaceVersion.LocationBasedParameter);
            }
            catch (ArgumentException exception)
            {
                // Argument errors keep their ArgumentException type for the caller; they are only
                // logged here.
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0123, "BdrCommonService.GetLocationBasedParameterValue", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw;
            }
            catch (Exception ex) when (!IsExcludedException(ex))
            {
                // Other exceptions are wrapped with ICS0133 unless IsExcludedException returns
                // true for them, in which case they propagate unchanged.
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.GetLocationBasedParameterValue", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, "BdrCommonService.GetLocationBasedParameterValue", $"Exit", EventKind.Technical,
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Downloads the parameter list into LocationBasedParameterList and returns it serialized
        /// as JSON. When force is false and a list from an earlier call exists, authorization, base
        /// and serialization failures are logged, and the earlier list is returned instead. With
        /// force true, or with no earlier list, those failures are thrown.
        /// </summary>
        internal string LoadLocationBasedParameters(InterfaceVersion interfaceVersion, bool force = false)
        {
            var logger = Logger;
            logger?.Log(ICSEventId.ICSNone, @"BdrCommonServices.LoadLocationBasedParameter",
                "Loading Location-Based-Parameter list", EventKind.Technical, LogLevel.Info);

            // This check sits outside the try, so its ArgumentException reaches the caller
            // unwrapped.
            if (interfaceVersion == null)
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + @" Cannot be null or empty: ",
                    nameof(interfaceVersion));
            }

            // Describes the BDR server for WebService.GetWebService, using the environment URL
            // with its trailing slash.
            var environment = new Models.Environment
            {
                Name = "BDR",
                ServerAddressServices = EnvironmentUrl
            };
            var webservice = WebService.GetWebService(interfaceVersion.ServiceCall, environment, false);
            try
            {
                Logger?.Log(ICSEventId.ICSNone, "BdrCommonServices.LoadLocationBasedParameter",
                    @"Get online Location-Based-Parameter list", EventKind.Technical, LogLevel.Info);

                // On success this replaces LocationBasedParameterList. On failure the previous
                // list, if any, is left in place because the new list is assigned only after the
                // response has been read and parsed.
                DownloadLocationBasedParametersAndCreateLocationBasedParameterListObject(webservice, interfaceVersion);
                
                return SerializationJSON.SerializeJSON(LocationBasedParameterList);
            }
            catch (AuthorizationException exception)
            {
                CommonServiceHelper.LogBaseException(exception, "BdrCommonServices.LoadLocationBasedParameter", EventKind.Technical, LogLevel.Error);
                // Rethrown only when the caller demands fresh data or there is no earlier list to
                // fall back on.
                if (force || LocationBasedParameterList == null)
                {
                    throw;
                }
            }
            catch (Exceptions.BaseException exception)
            {
                CommonServiceHelper.LogBaseException(exception, "BdrCommonServices.LoadLocationBasedParameter", EventKind.Technical, LogLevel.Error);
                if (force || LocationBasedParameterList == null)
                {
                    throw;
                }
            }
            catch (SerializationException exception)
            {
                Logger?.Log(ICSEventId.ICS0144, "BdrCommonServices.LoadLocationBasedParameter", "Reason: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                if (force || LocationBasedParameterList == null)
                {
                    // HandleSerializationException builds the exception that is thrown here.
                    throw CommonServiceHelper.HandleSerializationException(exception, "BdrCommonServices.LoadLocationBasedParameter");
                }
            }
            catch (ArgumentException exception)
            {
                Logger?.Log(ICSEventId.ICS0123, "BdrCommonServices.LoadLocationBasedParameter", "Reason: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                // Argument, I/O and web failures are always thrown, wrapped with their own event
                // ids, whatever force says.
                throw (new CommonServiceException(ICSEventId.ICS0123, exception));
            }
            catch (IOException exception)
            {
                Logger?.Log(ICSEventId.ICS0117, "BdrCommonServices.LoadLocationBasedParameter", "Reason: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0117, exception);
            }
            catch (WebException exception)
            {
                // HTTP 404 and 503 become ICS0003. Any other status, or a failure without an HTTP
                // response such as a refused connection, becomes ICS0133.
                if (exception.Response != null && exception.Response is HttpWebResponse)
                {
                    var res = (HttpWebResponse)exception.Response;
                    if ((res.StatusCode == HttpStatusCode.NotFound || res.StatusCode == HttpStatusCode.ServiceUnavailable))
                    {
                        Logger?.Log(ICSEventId.ICS0003, "BdrCommonServices.LoadLocationBasedParameter", $@"Reason: {exception.Message}", EventKind.Technical, LogLevel.Error, exception);
                        throw (new CommonServiceException(ICSEventId.ICS0003, exception));
                    }
                    else
                    {
                        Logger?.Log(ICSEventId.ICS0133, "BdrCommonServices.LoadLocationBasedParameter", $@"Reason: {exception.Message}", EventKind.Technical, LogLevel.Error, exception);
                        throw (new CommonServiceException(ICSEventId.ICS0133, exception));
                    }
                }
                else
                {
                    Logger?.Log(ICSEventId.ICS0133, "BdrCommonServices.LoadLocationBasedParameter", $@"Reason: {exception.Message}", EventKind.Technical, LogLevel.Error, exception);
                    throw (new CommonServiceException(ICSEventId.ICS0133, exception));
                }
            }

            // Reached only after a failure was logged and not rethrown; it serializes the list
            // kept from an earlier call.
            return SerializationJSON.SerializeJSON(LocationBasedParameterList);
        }

        /// <summary>
        /// Reads the location-based parameter endpoint into text and builds a new list from it. A
        /// null response stream returns without touching the existing list.
        /// </summary>
        private void DownloadLocationBasedParametersAndCreateLocationBasedParameterListObject(WebService webService, InterfaceVersion interfaceVersion)
        {
            string result;
            // The using block disposes the response, which releases the connection even when
            // reading throws.
            using (var response = (HttpWebResponse)GetSecureWebRequest(EnvironmentUrl + "v1/location-based-parameter", false).GetResponse())
            {
                var responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    return;
                }

                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    result = reader.ReadToEnd();
                }
            }

            LocationBasedParameterList = new LocationBasedParameterList
            {
                LocationBasedParameters =
                    string.IsNullOrEmpty(usageRightsJSON)
                    ? null
                    : SerializationJSON.DeserializeJSON<List<LocationBasedParameter>>(result),
                InterfaceVersion = interfaceVersion,
            };

            if (LocationBasedParameterList != null)
            {
                // Records when the list was last downloaded.
                LocationBasedParameterList.ChangeDate = DateTime.Now;
            }
        }

        #endregion LocationBasedParameterList

        /// <summary>
        /// Some methods for accessing web resources
        /// The calling application is responsible for closing this web resource
        /// </summary>
        public override WebRequest GetSecureWebRequest(string url, bool reuseCookie = false)
        {
            // A null or empty URL throws ArgumentException before the try, so it is not wrapped. A
            // malformed URL makes the Uri constructor throw UriFormatException, which is logged
            // and wrapped with ICS0133.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + @" Cannot be null: ",
                    nameof(url));
            }

            try
            {
                var uri = new Uri(url);
                return GetSecureWebRequest(uri, reuseCookie);
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.GetSecureWebRequest", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
        }

        /// <summary>
        /// Exceptions from CreateSecureWebRequest other than CommonServiceException are logged
        /// there and again here, then wrapped in CommonServiceException with ICS0133.
        /// </summary>
        public override WebRequest GetSecureWebRequest(Uri uri, bool reuseCookie = false)
        {
            try
            {
                return CreateSecureWebRequest(uri, reuseCookie);
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.GetSecureWebRequest", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
        }

        /// <summary>
        /// Same as GetSecureWebRequest, except that the shared cookie container is always attached.
        /// </summary>
        public override WebRequest GetSecureWebRequestWithCookieContainer(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + @" Cannot be null: ",
                    nameof(url));
            }

            try
            {
                var uri = new Uri(url);
                return GetSecureWebRequestWithCookieContainer(uri);
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.GetSecureWebRequestWithCookieContainer", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
        }

        public override WebRequest GetSecureWebRequestWithCookieContainer(Uri uri)
        {
            try
            {
                // Passing true attaches the shared cookie container from CookieContainerHelper.
                return CreateSecureWebRequest(uri, true);
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, "BdrCommonService.GetSecureWebRequestWithCookieContainer", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
        }

        public override ISPIAdminAuthState IsAuthorized(string user, SecureString password)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        /// <summary>
        /// BDR always permits continuous working and treats the machine GUID as valid.
        /// </summary>
        public override bool IsContinuousWorkingPermitted()
        {
            return true;
        }

        public override bool IsMachineGuidValid()
        {
            return true;
        }

        public override bool IsThisDeviceRegistered()
        {
            return _isValid;
        }

        /// <summary>
        /// Follows the same caching pattern as FindPackageList and is likewise sealed because the
        /// constructor calls it.
        /// </summary>
        public sealed override string LoadUsageRights()
        {
            try
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, @"BdrCommonService.LoadUsageRights", $"Enter", EventKind.Technical,
                    LogLevel.Debug);

                if (!string.IsNullOrEmpty(usageRightsJSON))
                {
                    return usageRightsJSON;
                }

                var response =
                    (HttpWebResponse)
                        GetSecureWebRequest(EnvironmentUrl + @"v1/usageRights/" + SessionId, false).GetResponse();

                // A null stream returns empty text without caching it, so UsageRightsContainer
                // then yields null.
                var responseStream = response.GetResponseStream();
                if (responseStream == null)
                {
                    return string.Empty;
                }
                var stream = new StreamReader(responseStream, Encoding.UTF8);
                usageRightsJSON = stream.ReadToEnd();
                responseStream.Close();

                return usageRightsJSON;
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0133, @"BdrCommonServices.LoadUsageRights", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, @"BdrCommonServices.LoadUsageRights", $"Exit", EventKind.Technical,
                    LogLevel.Debug);
            }
        }

        /// <summary>
        /// Returns a container parsed from the cached JSON, or null when nothing is cached.
        /// </summary>
        public override UsageRightsContainer LoadUsageRightsTyped()
        {
            return UsageRightsContainer;
        }

        public override void ResetCookieContainerForWebRequest(WebRequest webRequest)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override void UploadErrorReport(string path)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override void UploadErrorReportOnDemand(string path)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        /// <summary>
        /// Fetches the shared logger on every use. A failure to obtain it becomes a
        /// CommonServiceException with ICS0133.
        /// </summary>
        private Logger Logger
        {
            get
            {
                try
                {
                    return Logger.Instance();
                }
                catch (Exception ex) when (!(ex is CommonServiceException))
                {
                    throw new CommonServiceException(ICSEventId.ICS0133, ex);
                }
            }
        }

        #region private methods

        /// <summary>
        /// Reloads the list, then matches on the outlet's country, the environment name, the
        /// namespace and the parameter name; no match gives empty text.
        /// </summary>
        private string InternalGetLocationBasedParameterValue(string nameSpace, string parameterName,
            InterfaceVersion interfaceVersion)
        {
            LoadLocationBasedParameters(interfaceVersion);

            // The country is empty when the configuration, outlet or address is missing, so the
            // lookup then runs with an empty country.
            string country = (ClientConfiguration?.Outlet?.Address != null) ? ClientConfiguration.Outlet.Address.Country : string.Empty;

            LocationBasedParameter locationBasedParameter =
                LocationBasedParameterList?.GetLocationBasedParameter(country,
                    Environment, nameSpace, parameterName);

            if (locationBasedParameter == null)
            {
                return string.Empty;
            }

            return locationBasedParameter.Value;
        }

        #endregion private methods

        #region certificate

        private static X509Certificate2 GetCertificateFromKeystore(WindowsKeyStoreCertificate windowsKeyStoreCertificate)
        {
            // The current user's personal store, opened read-only below.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates also match. When
                // several match, the first one the store returns is used.
                var collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, windowsKeyStoreCertificate.ToString(), false);

                return collection.Count == 0
                    ? null
                    : collection[0];
            }
            catch (CryptographicException exception)
            {
                // Store errors are mapped to event ids: cryptographic failures to ICS0010 and
                // permission failures to ICS0131.
                throw new CommonServiceException(ICSEventId.ICS0010, exception);
            }
            catch (SecurityException securityException)
            {
                throw new CommonServiceException(ICSEventId.ICS0131, securityException);
            }
            finally
            {
                // The store is closed whether the lookup succeeds, finds nothing or throws.
                store.Close();
            }
        }

        private ClientConfiguration GetClientConfiguration()
        {
            // The read lock is released in finally, even if the read throws.
            readerWriterLockSlim.EnterReadLock();
            try
            {
                return _clientConfiguration;
            }
            finally
            {
                readerWriterLockSlim.ExitReadLock();
            }
        }

        /// <summary>
        /// Builds an HTTP request carrying the token in the x-jwt-authorization header as "Bearer "
        /// plus the token, any additional app-info headers, and the client certificate for TLS
        /// client authentication. With reuseCookie set, the shared cookie container is attached.
        /// The request is only created here, not sent.
        /// </summary>
        private WebRequest CreateSecureWebRequest(Uri uri, bool reuseCookie)
        {
            try
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICSNone, @"BdrCommonService.CreateSecureWebRequest",
                @"Application requested secure web request with url: " + uri, EventKind.Technical, LogLevel.Info);

                // WebRequest.Create throws NotSupportedException for an unregistered scheme. A
                // registered non-HTTP scheme makes this cast throw InvalidCastException, which the
                // calling methods wrap.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(uri);
                webrequest.Headers.Add("x-jwt-authorization", "Bearer " + JSONWebToken);

                foreach (var appInfoHeader in SystemInformation.CreateAdditionalAppInfoHeaders(null))
                {
                    webrequest.Headers.Add(appInfoHeader.Key, appInfoHeader.Value);
                }

                // Every request carries the same certificate, the one chosen in CreateInstance.
                webrequest.ClientCertificates.Add(Certificate);

                if (reuseCookie)
                {
                    webrequest.CookieContainer = CookieContainerHelper.GetCookieContainer();
                }

                return webrequest;
            }
            catch (CryptographicException cex)
            {
                // Each handler logs the failure with its own event id and rethrows the original
                // exception; the GetSecureWebRequest overloads then wrap it.
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0010, @"BdrCommonService.CreateSecureWebRequest",
                    $@"Encryption failed during create secure webrequest: {cex}", EventKind.Technical, LogLevel.Warning, cex);
                throw;
            }
            catch (NotSupportedException nex)
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0125, @"BdrCommonService.CreateSecureWebRequest",
                    @"The request URL has an invalid scheme (url: " + uri + @"):  {ex}", EventKind.Technical,
                    LogLevel.Error, nex);
                throw;
            }
            catch (ArgumentNullException nullex)
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0123, @"BdrCommonService.CreateSecureWebRequest", nullex.ToString(), EventKind.Technical, LogLevel.Error, nullex);
                throw;
            }
            catch (SecurityException sex)
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0005, @"BdrCommonService.CreateSecureWebRequest", $@"Not allowed to access URL {uri} Reason:  {sex}", EventKind.Technical, LogLevel.Error, sex);
                throw;
            }
            catch (EncoderFallbackException encoderex)
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0126, @"BdrCommonService.CreateSecureWebRequest", encoderex.ToString(), EventKind.Technical, LogLevel.Warning, encoderex);
                throw;
            }
            catch (InvalidOperationException invalidOpex)
            {
                var logger = Logger;
                logger?.Log(ICSEventId.ICS0005, @"BdrCommonService.CreateSecureWebRequest", invalidOpex.ToString(), EventKind.Technical, LogLevel.Error, invalidOpex);
                throw;
            }
        }

        #endregion certificate

        /// <summary>
        /// Outlet data contexts, in both versions, are not available for BDR.
        /// </summary>
        public override TargetOutlet GetOutletDataContext(string dpNr, string outletNr)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }

        public override TargetOutletV02 GetOutletDataContextV02(string dpNr, string outletNr)
        {
            throw new CommonServiceException("Not supported for BDR", new NotSupportedException());
        }
    }


}

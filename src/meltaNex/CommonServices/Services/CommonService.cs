using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    /// <summary>
    /// Implementation of the main interface for meltaNex services. It specifies all functions that can be used by meltaNex applications.
    /// Its target is to wraput the client configuration.
    /// </summary>
    public class CommonService : BaseCommonServices
    {
        #region Singleton
        /// <summary>
        /// The field is volatile so that the unlocked null check in Instance sees a fully
        /// constructed object published by another thread.
        /// </summary>
        private static volatile CommonService commonService;
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Gets the singleton instance of the CommonService object using thread safe double check lock pattern.;
        /// </summary>
        public static CommonService Instance
        {
            // This is the double-checked lock. The fast path returns without locking once the
            // instance exists. Only the first callers contend for syncRoot.
            get
            {
                try
                {
                    if (commonService != null)
                    {
                        return commonService;
                    }

                    // A second check happens inside the lock, because another thread may have
                    // created the instance between the unlocked check and acquiring the lock.
                    lock (syncRoot)
                    {
                        // If the constructor throws, the field stays null and the next call tries
                        // construction again. The failure arrives here already wrapped as a
                        // CommonServiceException, so the catch below lets it pass.
                        commonService ??= new CommonService();
                    }

                    return commonService;
                }
                catch (Exception e) when (e is not CommonServiceException)
                {
                    // The log location says ".set", although this is the getter of Instance.
                    Logger.Instance().Log(
                        ICSEventId.ICS0133,
                        $"{nameof(CommonService)}.{nameof(Instance)}.set",
                        e.Message,
                        EventKind.Technical,
                        LogLevel.Error,
                        e);
                    throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
                }
            }
        }
        #endregion Singleton

        #region Fields

        /// <summary>
        /// These texts mark the Debug-level entry and exit lines that every wrapped call writes.
        /// Log filters may depend on their exact wording.
        /// </summary>
        private const string EnterText = "Enter";
        private const string ExitText = "Exit";

        private readonly IFileIO fileIO;
        /// <summary>
        /// This starts empty, so the first non-empty path seen by LogSharedStoragePathIfChanged is
        /// always logged.
        /// </summary>
        private string lastSharedStoragePath = string.Empty;

        #endregion Fields

        #region Managers

        private readonly ClientConfigurationManager clientConfigurationManager;
        private readonly WebServiceManager webServiceManager;
        private readonly WebRequestManager webRequestManager;
        private readonly OutletConfigurationManager outletConfigurationManager;
        private readonly CacheableContentManager cacheableContentManager;
        private readonly ErrorReportManager errorReportManager;
        private readonly ConfigurationBasicManager configurationBasicManager;
        /// <summary>
        /// This manager is not readonly because the UpdateProcessManager property creates it lazily
        /// on first use.
        /// </summary>
        private UpdateProcessManager updateProcessManager;
        private readonly UsageRightsManager usageRightsManager;
        private readonly CleanupTimer cleanupTimer;

        /// <summary>
        /// Gets the RegistryAccess.
        /// </summary>
        internal IRegistryAccess RegistryAccess => iregistryAccess ??= new RegistryAccess();

        #endregion Managers

        #region Constructors
        /// <summary>
        /// Hides the public constructor to create the instance of service wrapper class.
        /// For singleton implementation the only use of this class is the internal call from within
        /// its get-instance method.
        /// </summary>
        private CommonService()
        {
            // The order of construction follows the dependencies: each manager receives only
            // managers built before it. Move a line and a constructor may receive a null field.
            try
            {
                // The constructor assigns the registry access directly. The lazy RegistryAccess
                // property only creates one if this field is null.
                iregistryAccess = new RegistryAccess();
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(CommonService)}",
                    $"Created the instance of common services." +
                    Logger.GetCommonServiceVersionString() + " at " +
                    DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC",
                    EventKind.Technical, LogLevel.Info);

                // The same file I/O instance is shared by all managers that touch files.
                fileIO = new FileIO();
                clientConfigurationManager = new ClientConfigurationManager(fileIO);
                // Any non-empty value of the "mockedwebservices" app setting selects the stub. Its
                // content is never inspected, so "false" also enables the stub.
                if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["mockedwebservices"]))
                {
                    // The first use of Communication here creates the CipherCommunication
                    // instance. All managers then share it.
                    webServiceManager = new WebServiceManager(clientConfigurationManager, Communication);
                }
                else
                {
                    webServiceManager = new WebServiceManagerStub(clientConfigurationManager, Communication);
                }
                outletConfigurationManager = new OutletConfigurationManager(fileIO, clientConfigurationManager);
                cacheableContentManager = new CacheableContentManager(outletConfigurationManager, clientConfigurationManager, webServiceManager, fileIO);
                // The client configuration is created only after the managers that receive
                // clientConfigurationManager exist. The managers built after this point find it
                // already created.
                clientConfigurationManager.CreateClientConfiguration();
                errorReportManager = new ErrorReportManager(
                    clientConfigurationManager,
                    webServiceManager,
                    cacheableContentManager,
                    Communication,
                    Logger);
                webRequestManager = new WebRequestManager(clientConfigurationManager, Logger);
                configurationBasicManager = new ConfigurationBasicManager(fileIO, clientConfigurationManager, cacheableContentManager, Logger);
                usageRightsManager = new UsageRightsManager(configurationBasicManager, cacheableContentManager, webServiceManager, clientConfigurationManager, fileIO);
                // The cleanup timer is built and started last, so that every manager it uses is
                // already constructed when it first fires.
                cleanupTimer = new CleanupTimer(clientConfigurationManager, usageRightsManager, cacheableContentManager);
                cleanupTimer.Start();
            }
            catch (Exception e) when (e is not CommonServiceException)
            {
                // Construction failures are logged and wrapped. Because the singleton field is
                // assigned only on success, a failed construction leaves no half-built instance.
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(CommonService)}()",
                    e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                    ICSEventId.ICS0133,
                    e);
            }
        }
        #endregion Constructors
        /// <summary>
        /// Gets the client configuration.
        /// </summary>
        public override ClientConfiguration ClientConfiguration
        {
            get
            {
                return clientConfigurationManager.ClientConfiguration;
            }

            // A caller outside the permitted assemblies gets a silent no-op. No exception is
            // thrown and nothing is logged, so a rejected set looks like success to that caller.
            internal set
            {
                if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
                {
                    return;
                }

                clientConfigurationManager.ClientConfiguration = value;
            }
        }

        /// <summary>
        /// Gets the configuration basic.
        /// </summary>
        public override ConfigurationBasic ConfigurationBasic
        {
            get
            {
                return configurationBasicManager.ConfigurationBasic;
            }

            // This setter has no access check, unlike ClientConfiguration.
            protected internal set
            {
                configurationBasicManager.ConfigurationBasic = value;
            }
        }

        /// <summary>
        /// Gets the environment in form of a string.
        /// </summary>
        public override string Environment
        {
            get
            {
                // This getter uses the same enter/error/exit pattern as TryExecute, written out by
                // hand. Exceptions other than CommonServiceException are logged and wrapped as
                // ICS0133.
                try
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(Environment)}.get", EnterText, EventKind.Technical, LogLevel.Debug);
                    return ConfigurationHelper.GetEnvironmentName(ClientConfiguration);
                }
                catch (Exception e) when (e is not CommonServiceException)
                {
                    Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(Environment)}.get", e.Message, EventKind.Technical, LogLevel.Error, e);
                    throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
                }
                finally
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(Environment)}.get", ExitText, EventKind.Technical, LogLevel.Debug);
                }
            }
        }

        /// <summary>
        /// Gets the Environment URL.
        /// </summary>
        public override string EnvironmentUrl
        {
            get
            {
                try
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(EnvironmentUrl)}.get", EnterText, EventKind.Technical, LogLevel.Debug);
                    return ConfigurationHelper.GetEnvironmentUrl(ClientConfiguration);
                }
                catch (Exception e) when (e is not CommonServiceException)
                {
                    Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(EnvironmentUrl)}.get", e.Message, EventKind.Technical, LogLevel.Error, e);
                    throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
                }
                finally
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(EnvironmentUrl)}.get", ExitText, EventKind.Technical, LogLevel.Debug);
                }
            }
        }

        /// <summary>
        /// Calls IAP download and executes setup with the given Uris.
        /// </summary>
        /// <param name="urls">Urls where ISPI setup to be downloaded from. Setup will be executed in given order in the array.</param>
        /// <param name="restart">true, perform a restart (if installline is a full iSPI with interfacesetup), false otherwise. Necessary for live updates.</param>
        public override void ExecuteIAPSetup(Uri[] urls, bool restart)
        {
            // An empty string is passed as arguments, so the setup runs without extra arguments.
            ExecuteIAPSetup(urls, string.Empty, restart);
        }

        /// <summary>
        /// Calls IAP download and executes setup with the given Uris.
        /// </summary>
        /// <param name="urls">Urls where ISPI setup to be downloaded from. Setup will be executed in given order in the array.</param>
        /// <param name="arguments">Arguments for the setup(e.g. silent)</param>
        /// <param name="restart">true, perform a restart (if installline is a full iSPI with interfacesetup), false otherwise. Necessary for live updates.</param>
        public override void ExecuteIAPSetup(Uri[] urls, string arguments, bool restart)
        {
            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(ExecuteIAPSetup)}", EnterText, EventKind.Technical, LogLevel.Debug);
                // A null array is rejected here. An empty array is not rejected; it is passed on
                // to ExecuteSetup.
                if (urls == null)
                {
                    throw new ArgumentException($"{ICSEventId.ICS0123.ToText()} Cannot be null: ", nameof(urls));
                }

                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(ExecuteIAPSetup)}", $"Execute IAP Setup: {string.Join(", ", urls.ToList())}. args: {arguments}", EventKind.Technical, LogLevel.Info);
                // The shared RegistryAccess is handed to the setup run. It is created lazily if it
                // is still null.
                UpdateProcessManager.ExecuteSetup(urls, arguments, restart, RegistryAccess);
            }
            catch (ArgumentException e)
            {
                Logger?.Log(ICSEventId.ICS0123, $"{nameof(CommonService)}.{nameof(ExecuteIAPSetup)}", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw;
            }
            catch (Exception e) when (e is not CommonServiceException)
            {
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(ExecuteIAPSetup)}", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
            }
            finally
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(ExecuteIAPSetup)}", ExitText, EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Gets the default shared storage path.
        /// </summary>
        public override string DefaultSharedStoragePath
        {
            get
            {
                // When ConfigurationBasic is null, this returns null, not an empty string.
                return TryExecute(() => ConfigurationBasic?.SharedStoragePath);
            }
        }

        /// <summary>
        /// Finds the path to the ISPIData location.
        /// </summary>
        /// <returns>Path to the ISPIData location.</returns>
        public override string FindISPIDataPath()
        {
            return TryExecute(ConfigurationHelper.FindISPIDataPath);
        }

        /// <summary>
        /// Finds the package list.
        /// </summary>
        /// <returns>The actual package list Info 1 as string.</returns>
        public override string FindPackageList()
        {
            // Exceptions matching IsExcludedException pass through unwrapped. All others are
            // wrapped as ICS0133.
            return TryExecute(() => cacheableContentManager.GetCacheableContent<string>(WebServiceCall.GetPackageListV06), IsExcludedException);
        }

        /// <summary>
        /// Finds the package list.
        /// </summary>
        /// <returns>The actual package list Info 1 as DataPackageList Object.</returns>
        public override DataPackageList FindPackageListTyped()
        {
            return TryExecute(() => cacheableContentManager.GetCacheableContent<DataPackageList>(WebServiceCall.GetPackageListV06), IsExcludedException);
        }

        /// <summary>
        /// Call a webservice that provides all distribution partners (dealer and outlet).
        /// </summary>
        /// <returns>String containing the all distribution partners (dealer and outlet).</returns>
        public override string GetAllDealersAllOutlets()
        {
            return TryExecute(() => cacheableContentManager.GetCacheableContent<string>(WebServiceCall.GetAllDealersAllOutletsV05), IsExcludedException);
        }

        /// <summary>
        /// Call a webservice that provides all distribution partners (dealer and outlet).
        /// </summary>
        /// <returns>Typed list of distribution partners (dealer and outlet). If there are no dealer data, it returns null.</returns>
        public override IList<DistributionPartner> GetAllDealersAllOutletsTyped()
        {
            return TryExecute(() => cacheableContentManager.GetCacheableContent<List<DistributionPartner>>(WebServiceCall.GetAllDealersAllOutletsV05), IsExcludedException);
        }

        /// <summary>
        /// Gets the outlet data context. That means gets a dataset for the outlet
        /// specified by dpNr and outletNr. The DatasetType.TargetOutlet is used.
        /// </summary>
        /// <param name="dpNr">The dpNr is the dealer number (max string length 5).</param>
        /// <param name="outletNr">The outletNr is the outlet number (max string length 2).</param>
        /// <returns>The dataset of type DatasetType.TargetOutlet as string.</returns>
        public override TargetOutlet GetOutletDataContext(string dpNr, string outletNr)
        {
            // These checks run outside TryExecute, so a bad argument produces no enter/exit log.
            // The ArgumentException arrives already wrapped in a CommonServiceException.
            if (string.IsNullOrEmpty(dpNr))
            {
                throw new CommonServiceException(ICSEventId.ICS0133, new ArgumentException("Invalid parameter", nameof(dpNr)));
            }
            if (string.IsNullOrEmpty(outletNr))
            {
                throw new CommonServiceException(ICSEventId.ICS0133, new ArgumentException("Invalid parameter", nameof(outletNr)));
            }
            // Numbers are left-padded with zeros to the backend widths, for example "123" becomes
            // "00123" and "7" becomes "07". PadLeft never truncates, so a longer value is sent
            // unchanged.
            dpNr = dpNr.PadLeft(5, '0');
            outletNr = outletNr.PadLeft(2, '0');

            string[] param = { dpNr, outletNr};
            // The false disables forced update, so a cached value may be returned. The two nulls
            // mean no user credentials are sent.
            return TryExecute(() => cacheableContentManager.GetCacheableContent<TargetOutlet>(WebServiceCall.GetOutletDataContext, false, null, null, param));
        }

        /// <summary>
        /// Gets the outlet data context. That means gets a dataset for the outlet
        /// specified by dpNr and outletNr. The DatasetType.TargetOutlet is used.
        /// </summary>
        /// <param name="dpNr">The dpNr is the dealer number (max string length 5).</param>
        /// <param name="outletNr">The outletNr is the outlet number (max string length 2).</param>
        /// <returns>The dataset of type DatasetType.TargetOutlet as string.</returns>
        public override TargetOutletV02 GetOutletDataContextV02(string dpNr, string outletNr)
        {
            if (string.IsNullOrEmpty(dpNr))
            {
                throw new CommonServiceException(ICSEventId.ICS0133, new ArgumentException("Invalid parameter", nameof(dpNr)));
            }
            if (string.IsNullOrEmpty(outletNr))
            {
                throw new CommonServiceException(ICSEventId.ICS0133, new ArgumentException("Invalid parameter", nameof(outletNr)));
            }
            dpNr = dpNr.PadLeft(5, '0');
            outletNr = outletNr.PadLeft(2, '0');

            string[] param = { dpNr, outletNr };
            return TryExecute(() => cacheableContentManager.GetCacheableContent<TargetOutletV02>(WebServiceCall.GetOutletDataContextV02, false, null, null, param));
        }

        /// <summary>
        /// Gets the value of the IspiProcessservicesLocator from configuration basic.
        /// </summary>
        public override string ISPIProcessServicesURL
        {
            get
            {
                return TryExecute(() =>
                {
                    // Without a client configuration, this returns an empty string rather than
                    // throwing.
                    if (ClientConfiguration == null)
                    {
                        return string.Empty;
                    }

                    string returnValue = string.Empty;
                    // Only a device carrying registration info loads the configuration basic. An
                    // unregistered device gets an empty string.
                    if (clientConfigurationManager.CheckDeviceContainsRegisterInfo(true))
                    {
                        // The configuration basic is loaded without forcing an update, so a cached
                        // copy is reused when present.
                        LoadConfigurationBasic();

                        returnValue = configurationBasicManager.GetConfigurationBasicThreadSafe().IspiProcessServicesLocator;
                        // The value is validated before it is logged or returned. A failure is
                        // wrapped by the surrounding TryExecute.
                        CommonServiceHelper.ValidatePath(returnValue);
                    }

                    if (!string.IsNullOrEmpty(returnValue))
                    {
                        Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(ISPIProcessServicesURL)}.get", "IPS url is: " + returnValue, EventKind.Technical, LogLevel.Info);
                    }

                    return returnValue;
                });
            }
        }

        /// <summary>
        /// Gets the value of the MasterIspiProcessservicesLocator from configuration basic.
        /// </summary>
        public override string MasterISPIProcessServicesURL
        {
            get
            {
                return TryExecute(() =>
                {
                    if (ClientConfiguration == null)
                    {
                        return string.Empty;
                    }

                    string returnValue = string.Empty;
                    if (clientConfigurationManager.CheckDeviceContainsRegisterInfo(true))
                    {
                        LoadConfigurationBasic();

                        returnValue = configurationBasicManager.GetConfigurationBasicThreadSafe().MasterIspiProcessServicesLocator;
                        CommonServiceHelper.ValidatePath(returnValue);
                    }

                    if (!string.IsNullOrEmpty(returnValue))
                    {
                        Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(MasterISPIProcessServicesURL)}.get", "Master-IPS url is: " + returnValue, EventKind.Technical, LogLevel.Info);
                    }

                    return returnValue;
                });
            }
        }

        /// <summary>
        /// Gets the shared storage path.
        /// </summary>
        public override string SharedStoragePath
        {
            get
            {
                return TryExecute(() =>
                {
                    try
                    {
                        // The configuration is synced first so that the user-modified flag and the
                        // stored path reflect the current state, not a stale copy.
                        clientConfigurationManager.SyncClientConfiguration();
                        if (ClientConfiguration == null)
                        {
                            return string.Empty;
                        }

                        // The server-provided path is applied only when the user has not
                        // overridden it. A user's choice therefore survives every read of this
                        // property.
                        if (!ClientConfiguration.IsSharedStorageModifiedByUser && clientConfigurationManager.CheckDeviceContainsRegisterInfo(false))
                        {
                            // When the configuration basic is missing, an empty path is passed.
                            // SetSharedStoragePath ignores blank paths, so the stored path is
                            // kept.
                            SetSharedStoragePath(configurationBasicManager.GetConfigurationBasicThreadSafe() != null ? configurationBasicManager.GetConfigurationBasicThreadSafe().SharedStoragePath : string.Empty, IXVIVAN.meltaNex.CommonServices.Models.ISPIAdminConfiguration.ActionSource.Server);
                        }

                        LogSharedStoragePathIfChanged();

                        return ClientConfiguration.SharedStoragePath;
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Logger?.Log(ICSEventId.ICS0123, $"{nameof(SharedStoragePath)}.get", "ISPI Admin Configuration cannot be set.", EventKind.Technical, LogLevel.Error);
                        return string.Empty;
                    }
                });
            }
        }

        #region CommunicationWithIie

        /// <summary>
        /// Uploads the error report.
        /// </summary>
        /// <param name="path">Path of the *.zip which is uploaded within error report.</param>
        public override void UploadErrorReport(string path)
        {
            // No logging or wrapping happens at this level. Exceptions pass straight from the
            // error report manager to the caller.
            errorReportManager.UploadErrorReport(path);
        }

        /// <summary>
        /// Uploads the error report on demand.
        /// </summary>
        /// <param name="path">The path.</param>
        public override void UploadErrorReportOnDemand(string path)
        {
            errorReportManager.UploadErrorReportOnDemand(path);
        }
        #endregion

        #region LocationBasedParameters

        /// <summary>
        /// Gets the value of the provided location based parameter based on the country and environment.
        /// </summary>
        /// <param name="nameSpace">Namespace of the parameter.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <returns>Value of the parameter.</returns>
        public override string GetLocationBasedParameterValue(string nameSpace, string parameterName)
        {
            string returnValue;

            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetLocationBasedParameterValue)}", EnterText, EventKind.Technical, LogLevel.Debug);
                
                if (string.IsNullOrEmpty(nameSpace))
                {
                    throw new ArgumentException($"{ICSEventId.ICS0123.ToText()} Cannot be null or empty: ", nameof(nameSpace));
                }

                if (string.IsNullOrEmpty(parameterName))
                {
                    throw new ArgumentException($"{ICSEventId.ICS0123.ToText()} Cannot be null or empty: ", nameof(parameterName));
                }

                var locationBasedParameterList = new LocationBasedParameterList();
                // This inner TryExecute turns load failures into CommonServiceException. The
                // ArgumentException catch below does not match that type, so those failures
                // propagate without the ICS0123 log.
                locationBasedParameterList.LocationBasedParameters = TryExecute(() => LoadLocationBasedParameters());

                // A missing outlet or address gives an empty country. The lookup still runs, with
                // an empty country.
                string actCountry = ClientConfiguration?.Outlet?.Address is not null ? ClientConfiguration.Outlet.Address.Country : string.Empty;
                LocationBasedParameter locBasedParaMatchesAllCriteria = locationBasedParameterList?.GetLocationBasedParameter(actCountry, Environment, nameSpace, parameterName);

                // No matching parameter yields an empty string, never null.
                returnValue = locBasedParaMatchesAllCriteria != null ? locBasedParaMatchesAllCriteria.Value : string.Empty;
            }
            catch (ArgumentException e)
            {
                Logger?.Log(ICSEventId.ICS0123, $"{nameof(CommonService)}.{nameof(GetLocationBasedParameterValue)}", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw;
            }
            finally
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetLocationBasedParameterValue)}", ExitText, EventKind.Technical, LogLevel.Debug);
            }

            return returnValue;
        }
        #endregion LocationBasedParameters

        #region HttpWebRequest methods

        /// <summary>
        /// Creates a new <see cref="T:System.Net.WebRequest"/> instance for the specified URI string.
        /// It does not use a CookieContainer.
        /// </summary>
        /// <param name="url">A URI string that identifies the Internet resource.</param>
        /// /// <param name="reuseCookie">true, to reuse cookie container; otherwise, false.(New cookie container will be used).</param>
        /// <returns>A <see cref="T:System.Net.WebRequest"/> instance for the specified URI.</returns>
        /// <exception cref="T:System.InvalidOperationException">If complete authentication context could be retrieved from client configuration.</exception>
        public override WebRequest GetSecureWebRequest(string url, bool reuseCookie = false)
        {
            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetSecureWebRequest)}String", EnterText, EventKind.Technical, LogLevel.Debug);

                // An empty url is an argument error and is rethrown as is.
                if (string.IsNullOrEmpty(url))
                {
                    throw new ArgumentException($"{ICSEventId.ICS0123.ToText()} Cannot be null or empty: ", nameof(url));
                }
                // A malformed URI throws UriFormatException, which is not an ArgumentException, so
                // it is wrapped as ICS0133.
                Uri uri = new Uri(url);

                return GetSecureWebRequest(uri, reuseCookie);
            }
            catch (ArgumentException e)
            {
                Logger?.Log(ICSEventId.ICS0123, $"{nameof(CommonService)}.{nameof(GetSecureWebRequest)}String", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw;
            }
            catch (Exception e) when (e is not CommonServiceException)
            {
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(GetSecureWebRequest)}String", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
            }
            finally
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetSecureWebRequest)}String", ExitText, EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Creates a new <see cref="T:System.Net.WebRequest"/> instance for the specified URI string.
        /// It does not use a CookieContainer.
        /// </summary>
        /// <param name="uri">A URI string that identifies the Internet resource.</param>
        /// <param name="reuseCookie">true, to reuse cookie container; otherwise, false.(New cookie container will be used).</param>
        /// <returns>A <see cref="T:System.Net.WebRequest"/> instance for the specified URI.</returns>
        /// <exception cref="T:System.InvalidOperationException">If complete authentication context could be retrieved from client configuration.</exception>
        public override WebRequest GetSecureWebRequest(Uri uri, bool reuseCookie = false)
        {
            // The Uri overload adds no logging or wrapping. Null handling is left to the web
            // request manager.
            return webRequestManager.GetSecureWebRequest(uri, reuseCookie);
        }

        /// <summary>
        /// Creates a new <see cref="T:System.Net.WebRequest"/> instance for the specified URI string.
        /// It does use a CookieContainer.
        /// </summary>
        /// <param name="url">A URI string that identifies the Internet resource.</param>
        /// <returns>A <see cref="T:System.Net.WebRequest"/> instance for the specified URI.</returns>
        /// <exception cref="T:System.InvalidOperationException">If complete authentication context could be retrieved from client configuration.</exception>
        public override WebRequest GetSecureWebRequestWithCookieContainer(string url)
        {
            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetSecureWebRequestWithCookieContainer)}String", EnterText, EventKind.Technical, LogLevel.Debug);

                if (string.IsNullOrEmpty(url))
                {
                    // The string overload follows the same rule: an empty url is rethrown as an
                    // argument error, and a malformed one is wrapped as ICS0133.
                    throw new ArgumentException($"{ICSEventId.ICS0123.ToText()} Cannot be null not empty: ", nameof(url));
                }
                Uri uri = new Uri(url);

                return GetSecureWebRequestWithCookieContainer(uri);
            }
            catch (ArgumentException e)
            {
                Logger?.Log(ICSEventId.ICS0123, $"{nameof(CommonService)}.{nameof(GetSecureWebRequestWithCookieContainer)}String", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw;
            }
            catch (Exception e) when (e is not CommonServiceException)
            {
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(GetSecureWebRequestWithCookieContainer)}String", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
            }
            finally
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(GetSecureWebRequestWithCookieContainer)}String", ExitText, EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Creates a new <see cref="T:System.Net.WebRequest"/> instance for the specified URI string.
        /// It does use a CookieContainer.
        /// </summary>
        /// <param name="uri">A URI string that identifies the Internet resource.</param>
        /// <returns>A <see cref="T:System.Net.WebRequest"/> instance for the specified URI.</returns>
        /// <exception cref="T:System.InvalidOperationException">If complete authentication context could be retrieved from client configuration.</exception>
        public override WebRequest GetSecureWebRequestWithCookieContainer(Uri uri)
        {
            return webRequestManager.GetSecureWebRequestWithCookieContainer(uri);
        }

        /// <summary>
        /// Resets the cookie container for WebRequest object.
        /// Old and new cookies will be deleted.
        /// </summary>
        /// <param name="webRequest">WebRequest object that the CookieContainer will be reset.</param>
        public override void ResetCookieContainerForWebRequest(WebRequest webRequest)
        {
            webRequestManager.ResetCookieContainerForWebRequest(webRequest);
        }
        #endregion HttpWebRequest methods

        #region Tests
        /// <summary>
        /// Determines whether the machine GUID is valid.
        /// </summary>
        /// <returns>The result of the machine GUID test.</returns>
        public override bool IsMachineGuidValid()
        {
            return TryExecute(CommonServiceHelper.TestMachineGuid);
        }

        /// <summary>
        /// Determines whether this device is registered.
        /// </summary>
        /// <returns>
        /// true, if it is registered; otherwise, false.
        /// </returns>
        public override bool IsThisDeviceRegistered()
        {
            // This call is not wrapped, so its exceptions reach the caller unchanged.
            return clientConfigurationManager.IsThisDeviceRegistered();
        }

        /// <summary>
        /// Determines whether this device is permitted to be used continuously.
        /// </summary>
        /// <returns>
        /// true, if this device is permitted; otherwise, false.
        /// </returns>
        public override bool IsContinuousWorkingPermitted()
        {
            return TryExecute(IsDevicePermitted);
        }

        /// <summary>
        /// Determines whether this device is permitted to be used continuously.
        /// </summary>
        /// <returns>
        /// true, if this device is permitted; otherwise, false.
        /// </returns>
        private bool IsDevicePermitted()
        {
            // The configuration is synced before the flag is read, so a permission changed by
            // another process is seen.
            clientConfigurationManager.SyncClientConfiguration();
            return ClientConfiguration.IsContinuousWorkingPermitted;
        }

        /// <summary>
        /// Checks, if terminal server mode is active.
        /// </summary>
        /// <returns>
        /// True, if terminal server mode is active, otherwise false.
        /// </returns>
        public override bool IsTerminalServerModeActive => TryExecute(() => TerminalServerHelper.IsTerminalServerModeActive());

        /// <summary>
        /// Checks, if the user has a valid authorization.
        /// </summary>
        /// <param name="userId">User account id, to be authorized.</param>
        /// <param name="password">User account password, to be authorized.</param>
        /// <returns>An enum with the actual authorization state.</returns>
        public override ISPIAdminAuthState IsAuthorized(string userId, SecureString password)
        {
            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", EnterText, EventKind.Technical, LogLevel.Debug);
                // Create user service.
                var authenticationService = WebService.GetWebService(WebServiceCall.IsUserAuthorized, this.ClientConfiguration.SelectedEnvironment);

                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", $"Check if user '{userId}' is authorized.", EventKind.Technical, LogLevel.Info);
                // Call webservice.
                string serverResponse = Communication.GetServerResponse<string>(userId, password, authenticationService);

                ISPIAdminAuthState result;
                // The response is trimmed because surrounding whitespace would make TryParse fail.
                // A null response throws, and the general catch wraps it as ICS0133.
                if (!Enum.TryParse<ISPIAdminAuthState>(serverResponse.Trim(), out result))
                {
                    // This exception is a CommonServiceException, so the catch below lets it pass
                    // unwrapped.
                    throw new CommonServiceException(ICSEventId.ICS0133 + @" Invalid response value for authorization state: '" + serverResponse + @"' when authorizing user '" + userId + @"'");
                }

                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", "Authorization check result: '" + serverResponse + @"' for user '" + userId + @"'", EventKind.Technical, LogLevel.Info);
                return result;
            }
            catch (AuthorizationException ae)
            {
                // if authorization failes (wrong user and/or password) return InvalidCredentials.
                Logger?.Log(ICSEventId.ICS0005, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", string.Format("Authorization failed for id '{0}' and password {1}: {2}", userId, password, ae.Message), EventKind.Technical, LogLevel.Error, ae);
                return ISPIAdminAuthState.InvalidCredentials;
            }
            catch (Exception e) when (!IsExcludedException(e))
            {
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", "Exception when authorizing user '" + userId + "': " + e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
            }
            finally
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(IsAuthorized)}", ExitText, EventKind.Technical, LogLevel.Debug);
            }
        }

        /// <summary>
        /// Determines whether [is actual environment DealerSpeed].
        /// </summary>
        /// <returns>
        /// true, if environment is DealerSpeed; otherwise, false.
        /// </returns>
        public override bool IsActualEnvironmentDealerSpeed
        {
            get
            {
                // Comparing with true maps a missing configuration, environment or flag to false.
                return TryExecute(() =>
                    ClientConfiguration?.SelectedEnvironment?.IsDealerspeed == true);
            }
        }

        /// <summary>
        /// Gets the last time online.
        /// </summary>
        /// <returns>
        /// DateTime of last online access, if applicable. Otherwhise DateTime.MinValue.
        /// </returns>
        public override DateTime LastTimeOnline => clientConfigurationManager.GetLastTimeOnline();

        #endregion
        #region UsageRights

        /// <summary>
        /// Loads the usage rights.
        /// </summary>
        /// <returns>A string with serialized object of <see cref="UsageRightsContainer"/>.</returns>
        public override string LoadUsageRights()
        {
            // The false means cached usage rights may be returned without forcing an update from
            // the server.
            return TryExecute(() => LoadUsageRightsAndUpdateDevice(false), IsExcludedException);
        }

        /// <summary>
        /// Loads the usage rights.
        /// </summary>
        /// <returns>An object of <see cref="UsageRightsContainer"/>that contains current usage rights for every client.</returns>
        public override UsageRightsContainer LoadUsageRightsTyped()
        {
            // This calls the public LoadUsageRights, so the enter and exit lines are logged twice,
            // once at each nesting level.
            return TryExecute(() => SerializationJSON.DeserializeJSON<UsageRightsContainer>(this.LoadUsageRights()), IsExcludedException);
        }

        /// <summary>
        /// Gets the network credentials.
        /// </summary>
        /// <returns></returns>
        public override NetworkCredential NetworkCredentials =>
            TryExecute(() => new NetworkCredential(
                ClientConfiguration.ClientIdTerminalMode,
                ClientConfiguration.SecurePassword));

        private IWebProxy proxy;

        /// <summary>
        /// Gets or sets the web proxy.
        /// </summary>
        /// <value>
        /// The proxy.
        /// </value>
        public override IWebProxy Proxy
        {
            get
            {
                return proxy;
            }

            // The proxy is stored locally and pushed to Communication. Reading Proxy returns the
            // stored value, not the one Communication holds.
            set
            {
                try
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(Proxy)}.set", EnterText, EventKind.Technical, LogLevel.Info);

                    proxy = value;
                    // Setting the proxy creates Communication if it does not exist yet.
                    Communication.Proxy = value;
                }
                catch (Exception e) when (e is not CommonServiceException)
                {
                    Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{nameof(Proxy)}.set", e.Message, EventKind.Technical, LogLevel.Error, e);
                    throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
                }
                finally
                {
                    Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(Proxy)}.set", ExitText, EventKind.Technical, LogLevel.Debug);
                }
            }
        }

        /// <summary>
        /// Gets the server time in MET/MEST (Munich +1/Munich +2) time zone.
        /// </summary>
        public override DateTime ServerTimeMunich => TryExecute(() => ConfigurationHelper.GetServerTimeMunich(this.ClientConfiguration));
        #endregion

        #region Calls from ISPIAdmin and ISPIDownloadManager

        /// <summary>
        /// Gets a value indicating whether the GetOutletDataContext web service is supported by current configuration.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if GetOutletDataContext web service is supported; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGetOutletDataContextSupported
        {
            get { return this.cacheableContentManager.IsSupported(WebServiceCall.GetOutletDataContext); }
        }

        /// <summary>
        /// Gets a value indicating whether the GetOutletDataContextV02 web service is supported by current configuration.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if GetOutletDataContextV02 web service is supported; otherwise, <c>false</c>.
        /// </returns>
        public bool IsGetOutletDataContextV02Supported
        {
            get { return this.cacheableContentManager.IsSupported(WebServiceCall.GetOutletDataContextV02); }
        }

        private ICommunication communication;
        /// <summary>
        /// Gets the communication implementation.
        /// </summary>
        internal ICommunication Communication =>
            communication ??= new CipherCommunication();

        /// <summary>
        /// Gets the FileIO for this instance.
        /// </summary>
        internal IFileIO FileIO => this.fileIO;
        #endregion

        #region Calls from ISPIAdmin only

        private IRegistryAccess iregistryAccess;

        private ISPIAdminConfiguration iSPIAdminConfiguration;

        /// <summary>
        /// Gets/Sets the current Status from ISPI Admin in JSON-Format.
        /// </summary>
        internal string ISPIAdminConfiguration
        {
            get
            {
                // Every read rebuilds the snapshot from the current client configuration and
                // shared storage path. Reading SharedStoragePath may itself apply the server path.
                this.iSPIAdminConfiguration = ConfigurationHelper.ExtractDownloadManagerConfig(this.ClientConfiguration, this.SharedStoragePath);
                return SerializationJSON.SerializeJSON<ISPIAdminConfiguration>(this.iSPIAdminConfiguration);
            }

            set
            {
                ISPIAdminConfiguration ispi = SerializationJSON.DeserializeJSON<ISPIAdminConfiguration>(value);

                // A freshly deserialized object never equals the stored field by reference. This
                // check therefore only returns early when both are null, and that case writes no
                // warning.
                if(ReferenceEquals(this.iSPIAdminConfiguration, ispi))
                {
                    return;
                }

                this.iSPIAdminConfiguration = ispi;

                // The setter returns early only when both the configuration and the new settings
                // exist. Otherwise it falls through to the warning below.
                if(this.ClientConfiguration != null && this.iSPIAdminConfiguration != null)
                {
                    try
                    {
                        // The admin settings are applied before the path, because
                        // SetSharedStoragePath reads the updated ClientConfiguration.
                        this.ClientConfiguration = CommonServiceHelper.SetAdminClientSettings(this.iSPIAdminConfiguration, this.ClientConfiguration);
                        this.SetSharedStoragePath(this.iSPIAdminConfiguration.SharedStoragePath, this.iSPIAdminConfiguration.SharedStorageSource);
                        Logger?.Log(ICSEventId.ICSNone, $"{nameof(ISPIAdminConfiguration)}" + ".set", "ISPI Admin Configuration set to: " + ispi?.ToString(), EventKind.Technical, LogLevel.Info);
                    }
                    catch(ArgumentOutOfRangeException e)
                    {
                        Logger?.Log(ICSEventId.ICS0123, $"{nameof(ISPIAdminConfiguration)}" + ".set", "ISPI Admin Configuration cannot be set. Unknown shared storage source: " + this.iSPIAdminConfiguration.SharedStorageSource.ToString(), EventKind.Technical, LogLevel.Error, e);
                    }
                    
                    return;
                }

                Logger?.Log(ICSEventId.ICS0123, $"{nameof(ISPIAdminConfiguration)}" + ".set", "ISPI Admin Configuration set to NULL", EventKind.Technical, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Gets the OutletConfiguration.
        /// </summary>
        internal OutletConfiguration OutletConfiguration
        {
            get
            {
                return outletConfigurationManager.OutletConfiguration;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is find package list version 02 supported.
        /// </summary>
        internal bool IsFindPackageListV02Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.GetPackageListV02); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is find package list version 06 supported.
        /// </summary>
        internal bool IsFindPackageListV06Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.GetPackageListV06); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is load usage rights supported.
        /// </summary>
        internal bool IsLoadUsageRightsSupported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.Configurations); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is update device V05 supported.
        /// </summary>
        internal bool IsUpdateDeviceV05Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.UpdateDeviceV05); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is update device V06 supported.
        /// </summary>
        internal bool IsUpdateDeviceV06Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.UpdateDeviceV06); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is update iSTA package information supported.
        /// </summary>
        internal bool IsUpdateISTAPackageInfoSupported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.UpdatePackageInfo); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is load location based parameters supported.
        /// </summary>
        internal bool IsLoadLocationbasedParametersSupported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.LocationBasedParameter); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is GetInventoryPath V01 supported.
        /// </summary>
        internal bool IsGetInventoryPathV01Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.GetInventoryPathV01); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is SendInventory V01 supported.
        /// </summary>
        internal bool IsSendInventoryV01Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.SendInventoryV01); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is SendInventory V02 supported.
        /// </summary>
        internal bool IsSendInventoryV02Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.SendInventoryV02); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is LogFileUpload V01 supported.
        /// </summary>
        internal bool IsLogFileUploadV01Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.LogFileUpload); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is ErrorReportOnDemand V01 supported.
        /// </summary>
        internal bool IsErrorReportOnDemandV01Supported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.ErrorReportOnDemandUpload); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is SendListOfPackagesInSharedStorage is supported.
        /// </summary>
        internal bool IsSendListOfPackagesInSharedStorageSupported
        {
            get { return cacheableContentManager.IsSupported(WebServiceCall.SendListOfPackagesInSharedStorage); }
        }

        /// <summary>
        /// Deletes the client configuration content path, if it not empty.
        /// This forces to download the content again.
        /// </summary>
        /// <param name="forceDelete">if set to <c>true</c> force to delete cached content of client configuration.</param>
        internal void DeleteClientConfigurationContentPath(bool forceDelete = false)
        {
            this.cacheableContentManager.DeleteCachedContent(forceDelete);
        }

        /// <summary>
        /// Gets the services the device access usage rights for.
        /// </summary>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns>
        /// list of <see cref="ServiceInfo" />.
        /// </returns>
        internal List<ServiceInfo> GetDeviceServices(bool forceUpdate = false)
        {
            return this.cacheableContentManager.GetCacheableContent<List<ServiceInfo>>(WebServiceCall.SupportedDeviceServicesV01, forceUpdate);
        }

        /// <summary>
        /// Gets the services the user access usage rights for.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns>
        /// list of <see cref="ServiceInfo" />.
        /// </returns>
        internal List<ServiceInfo> GetUserServices(string username, SecureString password, bool forceUpdate = false)
        {
            return this.cacheableContentManager.GetCacheableContent<List<ServiceInfo>>(WebServiceCall.SupportedUserServicesV01, forceUpdate, username, password);
        }

        /// <summary>
        /// Returns the text of package list Info1 or Info2, depending on the given parameter <see cref="InterfaceVersion" />.
        /// </summary>
        /// <param name="interfaceVersion">The interface version.</param>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns>
        /// The text of the actual installed software packages as string.
        /// </returns>
        /// <exception cref="System.Exception">Parameter interfaceVersion must be either GetPackageListV06 or GetPackageListV02 or GetPackageListV01</exception>
        internal string FindPackageList(InterfaceVersion interfaceVersion, bool forceUpdate)
        {
            // Only the three package list calls are accepted. Any other service call throws
            // instead of querying the cache.
            switch (interfaceVersion.ServiceCall)
            {
                case WebServiceCall.GetPackageListV06:
                case WebServiceCall.GetPackageListV02:
                case WebServiceCall.GetPackageListV01:
                    return this.cacheableContentManager.GetCacheableContent<string>(interfaceVersion.ServiceCall, forceUpdate);
                default:
                    throw new CommonServiceException("Parameter interfaceVersion must be either GetPackageListV06 or GetPackageListV02 or GetPackageListV01");
            }
        }

        /// <summary>
        /// Gets the inventory pathes.
        /// </summary>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns>string containing inventory pathes.</returns>
        internal string GetInventoryPathesV01(bool forceUpdate = false)
        {
            return TryExecute(() => this.cacheableContentManager.GetCacheableContent<string>(WebServiceCall.GetInventoryPathV01, forceUpdate), IsExcludedException);
        }

        /// <summary>
        /// Sends the inventory to the backend.
        /// </summary>
        /// <param name="jsonSerializableDataToSend">object that shall be serialized.</param>
        internal void SendInventoryV01(object jsonSerializableDataToSend)
        {
            TryExecute(() => SendInventoryToBackend(InterfaceVersion.SendInventory01, jsonSerializableDataToSend), IsExcludedException);
        }

        /// <summary>
        /// Sends the inventory to the backend.
        /// </summary>
        /// <param name="jsonSerializableDataToSend">object that shall be serialized.</param>
        internal void SendInventoryV02(object jsonSerializableDataToSend)
        {
            TryExecute(() => SendInventoryToBackend(InterfaceVersion.SendInventory02, jsonSerializableDataToSend), IsExcludedException);
        }

        /// <summary>
        /// Gets the server response.
        /// </summary>
        /// <typeparam name="T">the respone typ.</typeparam>
        /// <param name="webService">The web service.</param>
        /// <returns>
        /// T.
        /// </returns>
        internal T GetServerResponse<T>(WebService webService)
        {
            return this.webServiceManager.GetServerResponse<T>(webService);
        }

        /// <summary>
        /// Tests if call with secure passwort is possible.
        /// </summary>
        /// <returns>Result of the test call.</returns>
        internal string HealthCheckTestCallWithoutTestSyncPW()
        {
            return this.webServiceManager.HealthCheckTestCallWithoutTestSyncPw();
        }

        /// <summary>
        /// Loads the outlet configuration.
        /// </summary>
        internal void LoadOutletConfiguration()
        {
            this.outletConfigurationManager.LoadOrCreateOutletConfiguration();
        }

        /// <summary>
        /// Loads the configuration basic.
        /// </summary>
        private void LoadConfigurationBasic()
        {
            // The explicit caller name means the log lines are attributed to
            // LoadServerConfigurationsBasic, not to this method.
            this.TryExecute(() => { this.configurationBasicManager.LoadConfigurationBasic(false); }, IsExcludedException, nameof(LoadServerConfigurationsBasic));
        }

        /// <summary>
        /// Loads the server configurations basic.
        /// </summary>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        internal void LoadServerConfigurationsBasic(bool forceUpdate)
        {
            TryExecute(() =>
            {
                this.configurationBasicManager.LoadConfigurationBasic(forceUpdate);
            }, IsExcludedException);
        }

        /// <summary>
        /// Loads the usage rights and update device.
        /// </summary>
        /// <param name="forceUpdate">if set to <c>true</c> [force update].</param>
        /// <returns>A string with serialized object of <see cref="UsageRightsContainer"/>.</returns>
        internal string LoadUsageRightsAndUpdateDevice(bool forceUpdate)
        {
            return usageRightsManager.LoadUsageRightsAndUpdateDevice(forceUpdate);
        }

        /// <summary>
        /// Saves the client configuration.
        /// </summary>
        internal void SaveClientConfiguration()
        {
            this.clientConfigurationManager.SaveClientConfiguration();
        }

        /// <summary>
        /// Saves the new outlet configuration.
        /// </summary>
        internal void SaveNewOutletConfiguration()
        {
            this.outletConfigurationManager.SaveNewOutletConfiguration();
        }

        /// <summary>
        /// Sets the shared storage path.
        /// </summary>
        /// <param name="newPath">the new path.</param>
        /// <param name="sharedStorageSource">The <see cref="ISPIAdminConfiguration.ActionSource" /> of shared storage change.</param>
        internal void SetSharedStoragePath(string newPath, ISPIAdminConfiguration.ActionSource sharedStorageSource)
        {
            // Nothing changes when the configuration is missing, the device has no registration
            // info, or the path is null, empty or whitespace.
            if (this.ClientConfiguration != null
                && this.clientConfigurationManager.CheckDeviceContainsRegisterInfo(true)
                && !string.IsNullOrWhiteSpace(newPath))
            {
                var isDefault = this.configurationBasicManager.GetConfigurationBasicThreadSafe()?.SharedStoragePathIsDefault == true;

                // The existence check goes through a timeout helper, so an unreachable network
                // path does not block indefinitely.
                var available = IXVIVAN.meltaNex.CommonServices.Helper.Timeout.DirectoryExists(newPath);
                // Only an existing directory is mapped to its logical disk form. A missing or
                // timed-out path is stored exactly as given.
                var validPath = available == true
                              ? SystemInformation.GetMappedLogicalDisk(newPath)
                              : newPath;

                this.ClientConfiguration.SetSharedStoragePath(validPath, isDefault, sharedStorageSource);
                // The path is validated after it is stored. On failure, the new path stays set and
                // the exception propagates.
                CommonServiceHelper.ValidatePath(this.ClientConfiguration.SharedStoragePath);
                LogSharedStoragePathIfChanged();
            }
        }

        /// <summary>
        /// Load or update outlet configuration.
        /// </summary>
        internal void SyncOutleConfiguration()
        {
            this.outletConfigurationManager.SyncOutleConfiguration();
        }

        /// <summary>
        /// Reset test sync pw flag for new calls.
        /// </summary>
        internal void UpdateCallToTestSyncPw()
        {
            this.webServiceManager.UpdateCallToTestSyncPw();
        }

        /// <summary>
        /// Updates the last time online.
        /// </summary>
        /// <param name="webSrvRelAddress">a string containing the webservice address.</param>
        /// <param name="configBasic">contains the update interval.</param>
        /// <exception cref="System.Exception">Exception if an error occurs.</exception>
        internal void UpdateTimeStampsLocalAndServer(string webSrvRelAddress, ConfigurationBasic configBasic)
        {
            // A caller outside the permitted assemblies silently gets a no-op, with no exception
            // and no log entry.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                return;
            }

            // Sync, then update, then save. Updating without the sync would save over changes made
            // by another process.
            this.clientConfigurationManager.SyncClientConfiguration();
            CommonServiceHelper.SetTimeStampsLocalAndServer(webSrvRelAddress, configBasic, this.clientConfigurationManager.ClientConfiguration, this.clientConfigurationManager.GetLastTimeOnline(), ConfigurationHelper.GetServerTimeMunich(this.clientConfigurationManager.ClientConfiguration));
            this.clientConfigurationManager.SaveClientConfiguration();
        }

        /// <summary>
        /// Synchronizes the client configuration.
        /// </summary>
        internal void SyncClientConfiguration()
        {
            this.clientConfigurationManager.SyncClientConfiguration();
        }
        #endregion Calls from ISPIAdmin only

        #region Caller only ISPIDownloadManager

        /// <summary>
        /// Loads the location based parameters. Called by ISPIDownloadManager only
        /// </summary>
        /// <returns>list of <see cref="LocationBasedParameter"/></returns>
        internal List<LocationBasedParameter> LoadLocationBasedParameters(bool force = false)
        {
            return this.cacheableContentManager.GetCacheableContent<List<LocationBasedParameter>>(WebServiceCall.LocationBasedParameter, force);
        }

        #endregion Caller only ISPIDownloadManager

        /// <summary>
        /// Gets the logger instance.
        /// </summary>
        private static Logger Logger
        {
            get
            {
                try
                {
                    // A failure of the logger singleton is wrapped as ICS0133. That would also
                    // abort callers that only log.
                    return Logger.Instance();
                }
                catch (Exception e) when (e is not CommonServiceException)
                {
                    throw new CommonServiceException(
                        ICSEventId.ICS0133,
                        e);
                }
            }
        }

        /// <summary>
        /// Logs the shared storage path, if it differs from the last logged one.
        /// </summary>
        private void LogSharedStoragePathIfChanged()
        {
            string currentPath = ClientConfiguration.SharedStoragePath;
            // A path is logged only when it differs from the last logged one. Repeated reads of an
            // unchanged path therefore stay silent.
            if (currentPath == lastSharedStoragePath)
            {
                return;
            }

            var message = new StringBuilder();
            message.Append("SharedStoragePath changed to: " + currentPath)
                .Append($"; Is default?: {ClientConfiguration.SharedStoragePathIsDefault}")
                .Append($"; Is changed by user: {ClientConfiguration.IsSharedStorageModifiedByUser}");
            Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(LogSharedStoragePathIfChanged)}", message.ToString(), EventKind.Technical, LogLevel.Info);
            // The path is remembered only after it has been logged.
            lastSharedStoragePath = currentPath;
        }

        /// <summary>
        /// Sends the inventory data to the backend.
        /// </summary>
        /// <param name="interfaceVersion">The interface version of the web service.</param>
        /// <param name="jsonSerializableDataToSend">object that shall be serialized.</param>
        private void SendInventoryToBackend(InterfaceVersion interfaceVersion, object jsonSerializableDataToSend)
        {
            try
            {
                // The test-sync-password flag is reset before each send, so this call is not
                // affected by the outcome of an earlier one.
                this.webServiceManager.UpdateCallToTestSyncPw();
                var webService = WebService.GetWebService(interfaceVersion.ServiceCall, ClientConfiguration.SelectedEnvironment, ClientConfiguration.IsUseCiphering, new[] { ClientConfiguration.ClientIdTerminalMode });
                CommonServiceHelper.SendDataToServer(webService, ClientConfiguration, jsonSerializableDataToSend, Communication);
                Logger.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{nameof(SendInventoryToBackend)}", "Send Inventory to backend completed successfully", EventKind.Technical, LogLevel.Info);
                // Timestamps are updated only after a successful send. The null means no
                // configuration basic is supplied.
                UpdateTimeStampsLocalAndServer(webService.RelativeWebServiceAddress, null);
            }
            catch (AuthorizationException e)
            {
                // On an authorization failure the cached content is deleted, so the next access
                // downloads it again. The exception is still rethrown.
                Logger.Log(ICSEventId.ICS0005, $"{nameof(CommonService)}.{nameof(SendInventoryToBackend)}", "Authorization failed: " + e.Message, EventKind.Technical, LogLevel.Warning, e);
                DeleteClientConfigurationContentPath(false);
                throw;
            }
            catch (Exception e)
            {
                Logger.Log(ICSEventId.ICS0001, $"{nameof(CommonService)}.{nameof(SendInventoryToBackend)}", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// The manager is created lazily on first setup execution. Without a lock, concurrent first
        /// calls could create two.
        /// </summary>
        private UpdateProcessManager UpdateProcessManager => this.updateProcessManager ??= new UpdateProcessManager();

        /// <summary>
        /// Executes the given action with enter/exit logging and uniform exception handling.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        /// <param name="isExcluded">Predicate for exceptions that are passed through unchanged.</param>
        /// <param name="callerName">Name of the calling member.</param>
        private void TryExecute(Action action, Predicate<Exception> isExcluded = null, [CallerMemberName] string callerName = null)
        {
            // The action is adapted to the generic overload by returning a dummy 0, so both
            // overloads share one logging and wrapping path.
            TryExecute(() =>
            {
                action();
                return 0;
            }, isExcluded, callerName);
        }

        /// <summary>
        /// Executes the given function with enter/exit logging and uniform exception handling.
        /// </summary>
        /// <typeparam name="T">The result type.</typeparam>
        /// <param name="func">The function to execute.</param>
        /// <param name="isExcluded">Predicate for exceptions that are passed through unchanged.</param>
        /// <param name="callerName">Name of the calling member.</param>
        /// <returns>The result of the function.</returns>
        private static T TryExecute<T>(Func<T> func, Predicate<Exception> isExcluded = null, [CallerMemberName] string callerName = null)
        {
            // The caller name is filled in by the compiler. Inside a property getter it is the
            // property name, which gives every log line its location.
            try
            {
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{callerName}", EnterText, EventKind.Technical, LogLevel.Debug);
                return func();
            }
            catch (Exception e) when (e is not CommonServiceException && (isExcluded == null || !isExcluded(e)))
            {
                Logger?.Log(ICSEventId.ICS0133, $"{nameof(CommonService)}.{callerName}", e.Message, EventKind.Technical, LogLevel.Error, e);
                throw new CommonServiceException(
                    ICSEventId.ICS0133,
                    e);
            }
            finally
            {
                // The exit line is written even when the call throws, so every enter line has a
                // matching exit line.
                Logger?.Log(ICSEventId.ICSNone, $"{nameof(CommonService)}.{callerName}", ExitText, EventKind.Technical, LogLevel.Debug);
            }
        }
    }
}

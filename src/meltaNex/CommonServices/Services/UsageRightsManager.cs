/*
 * Fetches the configuration container through the cacheable content manager. The request uses the
 * client's distribution partner number and outlet number. The container is then spread out: the
 * basic configuration is saved, the server time is set, and the client configuration and usage
 * rights are updated from the container's JSON and saved. When outlet information is present, the
 * JSON is also written to an encrypted file. Finally, an outlet password delivered with the
 * container is decrypted and confirmed with a ConfirmPwd call, and a re-encrypted copy is kept
 * only on success. The update steps run under a static write lock, so concurrent refreshes do not
 * interleave.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class UsageRightsManager
    {
        private readonly ConfigurationBasicManager _configurationBasicManager;
        private readonly CacheableContentManager _cacheableContentManager;
        private readonly WebServiceManager _webServiceManager;
        private readonly ClientConfigurationManager _clientConfigurationManager;
        private readonly IFileIO _fileIO;
        private readonly Logger _logger = Logger.Instance();

        public UsageRightsManager(
            ConfigurationBasicManager configurationBasicManager,
            CacheableContentManager cacheableContentManager,
            WebServiceManager webServiceManager,
            ClientConfigurationManager clientConfigurationManager,
            IFileIO fileIo)
        {
            _configurationBasicManager = configurationBasicManager;
            _cacheableContentManager = cacheableContentManager;
            _webServiceManager = webServiceManager;
            _clientConfigurationManager = clientConfigurationManager;
            _fileIO = fileIo;
        }

        /// <summary>
        /// Prefixes the caller's member name with the class name. It is silent when no logger
        /// instance exists.
        /// </summary>
        private void Log(
            ICSEventId eventId,
            string message,
            EventKind eventKind,
            LogLevel logLevel,
            Exception exception = null,
            [CallerMemberName] string memberName = "<unknown>")
        {
            Logger logger = _logger;
            if (logger == null)
                return;
            logger.Log(eventId, "UsageRightsManager." + memberName, message, eventKind, logLevel, exception);
        }

        /// <summary>
        /// Static, so it orders refreshes across all instances. Recursion is allowed.
        /// </summary>
        private static readonly ReaderWriterLockSlim readerWriterLockSlim =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        internal string LoadUsageRightsAndUpdateDevice(bool forceUpdate)
        {
            // A null number becomes the literal "null", so both entries are always non-null.
            // Example: no outlet number gives ["1234", "null"]. The client configuration itself
            // must not be null.
            string[] parameters = new string[2]
            {
                _clientConfigurationManager.ClientConfiguration.DistributionPartnerNumber ?? "null",
                _clientConfigurationManager.ClientConfiguration.OutletNr ?? "null"
            };
            // forceUpdate is passed straight through; this method makes no other use of it.
            ConfigurationContainer configurationContainer =
                _cacheableContentManager
                    .GetCacheableContent<ConfigurationContainer>(WebServiceCall.Configurations, forceUpdate,
                        null, null, parameters);
            // Serialization happens before the lock is taken. The same JSON string feeds the
            // client configuration, the encrypted file and the return value.
            string json = PropertyHelper.CheckProperties(SerializationJSON.SerializeJSON(configurationContainer));
            try
            {
                readerWriterLockSlim.EnterWriteLock();
                // The basic configuration is assigned before it is saved, and the server time is
                // read from that same object.
                _configurationBasicManager.ConfigurationBasic = configurationContainer.ConfigurationBasic;
                _configurationBasicManager.SaveConfigurationBasic();
                _clientConfigurationManager.SetServerTimeMunich(configurationContainer.ConfigurationBasic
                    .CentralServerTime);
                _clientConfigurationManager.SetClientConfigAndUsageRights(json,
                    InterfaceVersion.Configurations);
                // This save runs before UpdateOutletPassword, so the EncryptedNewPWD value set
                // there is not persisted by this method.
                _clientConfigurationManager.SaveClientConfiguration();
                // When the outlet information is empty, the encrypted file is left untouched.
                if (!configurationContainer.Outlet.IsOutletInformationEmpty)
                    _fileIO.SaveStringToEncryptedFile(json,
                        CacheSettings.GetCacheSetting(WebServiceCall.Configurations).FileName, false);
                Log(ICSEventId.ICSNone, "Configurations received.", EventKind.Technical, LogLevel.Info);
                UpdateOutletPassword(configurationContainer.Outlet);
                // Runs last, after any outlet password update has been applied to the client
                // configuration.
                _webServiceManager.UpdateCallToTestSyncPw();
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }

            return json;
        }


        /// <summary>
        /// A null or empty encrypted password leaves EncryptedNewPWD unchanged.
        /// </summary>
        private void UpdateOutletPassword(Outlet outlet)
        {
            string encryptedPassword = outlet.EncryptedPWD;
            if (string.IsNullOrEmpty(encryptedPassword))
                return;
            // Decrypted with the client id. The plain password is then re-encrypted with Encrypt
            // only if the server confirms it; otherwise the stored value is cleared to an empty
            // string.
            string password = Encryption.DecryptPassword(encryptedPassword, _clientConfigurationManager.ClientConfiguration.ClientId);
            // if password update succeed - store new password in clientconfig
            if (ConfirmNewPwdCall())
                _clientConfigurationManager.ClientConfiguration.EncryptedNewPWD = Encryption.Encrypt(password);
            else
                _clientConfigurationManager.ClientConfiguration.EncryptedNewPWD = string.Empty;
        }

        /// <summary>
        /// Returns false when any of the three caught exception types occurs; any other exception
        /// propagates to the caller.
        /// </summary>
        private bool ConfirmNewPwdCall()
        {
            try
            {
                Log(ICSEventId.ICSNone, "Confirm outlet encrypted password", EventKind.Technical,
                    LogLevel.Info);
                ClientConfiguration clientConfiguration = _clientConfigurationManager.ClientConfiguration;
                // The request targets the selected environment and uses the client's ciphering
                // setting.
                WebService webService = WebService.GetWebService(WebServiceCall.ConfirmPwd,
                    clientConfiguration.SelectedEnvironment, clientConfiguration.IsUseCiphering);
                return CommonServiceHelper.EvaluateConfirmNewPWDResult(
                    _webServiceManager.GetServerResponse<string>(webService));
            }
            catch (BaseException ex)
            {
                // Each catch only logs, then falls through to return false.
                CommonServiceHelper.LogBaseException(ex, "CommonService.ConfirmNewPwdCall");
            }
            catch (SerializationException e)
            {
                Log(ICSEventId.ICS0144, "SerializationException", EventKind.Technical,
                    LogLevel.Warning, e);
            }
            catch (WebException e)
            {
                Log(ICSEventId.ICS0009, "WebException", EventKind.Technical, LogLevel.Warning,
                    e);
            }

            return false;
        }
    }
}

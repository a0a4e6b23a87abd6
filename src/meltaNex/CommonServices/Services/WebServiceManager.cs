/*
 * Sends web-service requests through an ICommunication instance, with credentials either read from
 * the ClientConfigurationManager or passed in by the caller. The configuration-based overload is
 * virtual, so a subclass can replace it. The health check and the password test both send their
 * call through that overload. A password test that completes without an exception saves the synced
 * password. A static lock lets only one password test run at a time.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class WebServiceManager
    {
        protected readonly ClientConfigurationManager _clientConfigurationManager;
        /// <summary>
        /// Static, so every instance shares it and two managers cannot run the password test at
        /// once.
        /// </summary>
        internal static readonly object UpdateCallToTestSyncPwLock = new object();

        private readonly Logger logger = Logger.Instance();
        /// <summary>
        /// CallerMemberName fills methodName, so each entry is tagged as
        /// WebServiceManager.&lt;calling method&gt;.
        /// </summary>
        private void Log(ICSEventId eventId, string message, EventKind kind, LogLevel logLevel, Exception exception = null,
            [System.Runtime.CompilerServices.CallerMemberName] string methodName = "<unknown>")
            => logger?.Log(
                eventId,
                $"{nameof(WebServiceManager)}.{methodName}",
                message,
                kind,
                logLevel,
                exception: exception);

        private readonly ICommunication communication;

        public WebServiceManager(ClientConfigurationManager clientConfigurationManager, ICommunication communication)
        {
            _clientConfigurationManager = clientConfigurationManager;
            this.communication = communication;
        }

        /// <summary>
        /// Syncs the configuration first, then sends a request with its credentials, or returns
        /// default when no configuration is loaded. A CryptographicException is logged and rethrown
        /// as a new one whose message is the ICS0010 event text, with the original as inner
        /// exception. Any other exception passes through unchanged.
        /// </summary>
        internal virtual T GetServerResponse<T>(WebService webService)
        {
            T serverResponse;
            try
            {
                _clientConfigurationManager.SyncClientConfiguration();
                var clientConfig = _clientConfigurationManager.ClientConfiguration;
                if (clientConfig is null)
                {
                    serverResponse = default;
                }
                else
                {
                    serverResponse = communication.GetServerResponse<T>(
                        clientConfig.ClientIdTerminalMode,
                        Encryption.GetSecuredDecryptedPassword(clientConfig.GetSyncedPassword()),
                        webService);
                }
            }
            catch (CryptographicException cex)
            {
                Log(ICSEventId.ICS0010, $"Encryption failed while getting data from server: {cex.Message}", EventKind.Technical, LogLevel.Warning, exception: cex);
                throw new CryptographicException($"{ICSEventId.ICS0010.ToText()}", cex);
            }

            return serverResponse;
        }

        /// <summary>
        /// Not virtual and never touches the configuration, so the stub subclass does not intercept
        /// calls made with explicit credentials.
        /// </summary>
        internal T GetServerResponse<T>(WebService webService, string username, SecureString password)
        {
            return communication.GetServerResponse<T>(username, password, webService);
        }

        public string HealthCheckTestCallWithoutTestSyncPw()
        {
            Log(ICSEventId.ICSNone, "HealthCheckTestCall", EventKind.Technical, LogLevel.Info);
            var clientConfig = _clientConfigurationManager.GetClientConfigurationThreadSafe();
            var webService = WebService.GetWebService(
                InterfaceVersion.SupportedDeviceServices.ServiceCall,
                clientConfig.SelectedEnvironment,
                clientConfig.IsUseCiphering,
                Array.Empty<string>());
            // Goes through the virtual overload, so on a WebServiceManagerStub this call may be
            // answered from mock data.
            return GetServerResponse<string>(webService);
        }

        internal void TestCallForNewDeviceCredentials()
        {
            try
            {
                Log(ICSEventId.ICSNone, "Test call for new device credentials", EventKind.Technical, LogLevel.Info);
                // A confirmation less than 20 seconds old delays the test call by 10 seconds.
                // Confirmed 5 s ago waits, confirmed 25 s ago does not, and a negative span also
                // skips the wait.
                var timeSinceConfirmed = _clientConfigurationManager.ClientConfiguration.GetTimeSpanSetConfirmedPW();
                if (timeSinceConfirmed.TotalSeconds >= 0 && timeSinceConfirmed.TotalSeconds < 20)
                {
                    Thread.Sleep(10000);
                }

                HealthCheckTestCallWithoutTestSyncPw();
                // Reached only if the health check did not throw. The three exception types below
                // are logged and swallowed, which leaves the password unsaved. Any other
                // exception, including the rethrown CryptographicException, leaves this method.
                _clientConfigurationManager.SaveSyncedPassword(true);
            }
            catch (SerializationException sex)
            {
                Log(ICSEventId.ICS0004, $"SerializationException during Sync local device credentials: {sex.Message}", EventKind.Technical, LogLevel.Error, exception: sex);
            }
            catch (WebException wex)
            {
                Log(ICSEventId.ICS0009, $"WebException during Sync local device credentials: {wex.Message}", EventKind.Technical, LogLevel.Error, exception: wex);
            }
            catch (InvalidOperationException ioex)
            {
                Log(ICSEventId.ICS0001, $"WebException during Sync local device credentials: {ioex.Message}", EventKind.Technical, LogLevel.Error, exception: ioex);
            }
        }

        internal void UpdateCallToTestSyncPw()
        {
            // The lock is held through the sync, the possible 10-second wait and the test call, so
            // concurrent callers queue behind it.
            lock (UpdateCallToTestSyncPwLock)
            {
                _clientConfigurationManager.SyncClientConfiguration();
                var clientConfig = _clientConfigurationManager.ClientConfiguration;
                // The test runs only when a configuration is loaded and reports a new synced
                // device password.
                if (clientConfig != null && clientConfig.ExistsNewSyncDevicePW())
                {
                    TestCallForNewDeviceCredentials();
                }
            }
        }
    }
}

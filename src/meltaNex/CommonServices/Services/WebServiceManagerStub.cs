/*
 * Answers selected service calls with JSON from local .mock files instead of the server.
 * StubWebService decides, from the service name, environment, partner number and outlet, whether a
 * call is mocked. Every other call goes to the base manager. The mock file name comes from the
 * cache setting for the service and its parameters, inside a fixed folder below the ISPI data
 * path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using static IXVIVAN.meltaNex.CommonServices.Services.Helper.WebServiceStubHelper;
using static System.Net.Mime.MediaTypeNames;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class WebServiceManagerStub : WebServiceManager
    {
        readonly IFileIO fileIO;

        public WebServiceManagerStub(ClientConfigurationManager clientConfigurationManager, ICommunication communication) : base(clientConfigurationManager, communication)
        {
            // The file reader is created here, not passed in, so every stub reads mock files
            // through FileIO.
            fileIO = new FileIO();
        }

        internal override T GetServerResponse<T>(WebService webService)
        {
            // Rejects null with an ArgumentException before the configuration is read.
            if (webService == null)
            {
                throw new ArgumentException("Invalid parameter", nameof(webService));
            }

            var clientConfiguration = _clientConfigurationManager.ClientConfiguration;
            // With no configuration the stub check is skipped. The base call then re-syncs and
            // returns default if the configuration is still absent.
            if (clientConfiguration != null && StubWebService(webService.Name, clientConfiguration.SelectedEnvironment, clientConfiguration.DistributionPartnerNumber, clientConfiguration.OutletNr))
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICSNone, "WebServiceManagerStub.GetServerResponse<T>", $"Getting mock data", EventKind.Technical, LogLevel.Info);
                return GetMockData<T>(webService);
            }
            else
            {
                return base.GetServerResponse<T>(webService);
            }

        }

        /// <summary>
        /// ArgumentException and its subclasses, SerializationException and
        /// InvalidDataContractException are logged at Info level and yield default(T) instead of an
        /// error. Other exception types propagate.
        /// </summary>
        private T GetMockData<T>(WebService webService)
        {
            try
            {
                string jsonContent = fileIO.LoadFromMockFile(GetMockFilePath(webService));
                return SerializationJSON.DeserializeJSON<T>(jsonContent);
            }
            catch (Exception ex) when (ex is ArgumentException)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, "WebServiceManagerStub.GetServerResponse<T>", $"Reading from mock {webService.Name} failed", EventKind.Technical, LogLevel.Info, exception: ex);
            }
            catch (SerializationException ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0144, "WebServiceManagerStub.GetServerResponse<T>", $"Reading from mock {webService.Name} failed", EventKind.Technical, LogLevel.Info, exception: ex);
            }
            catch (InvalidDataContractException ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0135, "WebServiceManagerStub.GetServerResponse<T>", $"Reading from mock {webService.Name} failed", EventKind.Technical, LogLevel.Info, exception: ex);
            }

            return default;
        }

        private static string GetMockFilePath(WebService webService)
        {
            // The setting is looked up from both name and parameters. For example, a FileName of
            // Devices gives Devices.mock in the mock directory.
            var cacheSetting = CacheSettings.GetCacheSetting(webService.Name, webService.Parameters);
            string cacheFileName = cacheSetting.FileName;
            return Path.Combine(GetMockDataDirectoryPath(), cacheFileName + ".mock");
        }

        private static string GetMockDataDirectoryPath()
        {
            // Joins the ISPI data path with the fixed relative folder and a final data folder. The
            // relative part uses backslash separators.
            return Path.Combine(ConfigurationHelper.FindISPIDataPath(), @"IXVIVAN\ISPI\data\MELTANEX\ISPI Admin Client", "data");
        }


    }
}

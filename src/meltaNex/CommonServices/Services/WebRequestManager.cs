/*
 * Builds web requests that carry Basic authorization and additional app-info headers, optionally
 * with a cookie container. The two public entry points reject a null URL, log entry and exit, and
 * delegate to CreateSecureWebRequest. They rethrow an ArgumentException or CommonServiceException
 * unchanged and wrap anything else as a CommonServiceException with ICS0133.
 * CreateSecureWebRequest syncs the client configuration before reading the credentials, then logs
 * each expected exception type under its own event id and rethrows it.
 * ResetCookieContainerForWebRequest gives an HTTP request a fresh, empty cookie container.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Logger = IXVIVAN.meltaNex.CommonServices.Logging.Logger;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class WebRequestManager
    {
        private readonly ClientConfigurationManager _clientConfigurationManager;
        private readonly Logger _logger;

        public WebRequestManager(ClientConfigurationManager clientConfigurationManager, Logger logger)
        {
            _logger = logger;
            _clientConfigurationManager = clientConfigurationManager;
        }

        /// <summary>
        /// When reuseCookie is false, no cookie container is attached.
        /// </summary>
        public WebRequest GetSecureWebRequest(Uri url, bool reuseCookie = false)
        {
            WebRequest webRequest;
            try
            {
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.GetSecureWebRequest", "Enter",
                    EventKind.Technical,
                    LogLevel.Debug);
                // Thrown inside the try block, so the first catch logs it and rethrows it
                // unchanged.
                if (url == null)
                    throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(url));
                webRequest = CreateSecureWebRequest(url, reuseCookie);
            }
            catch (ArgumentException ex)
            {
                _logger?.Log(ICSEventId.ICS0123, "WebRequestManager.GetSecureWebRequest", ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                _logger?.Log(ICSEventId.ICS0133, "WebRequestManager.GetSecureWebRequest", ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                // Exit is logged on every path, including when an exception was thrown.
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.GetSecureWebRequest", "Exit",
                    EventKind.Technical,
                    LogLevel.Debug);
            }

            return webRequest;
        }

        /// <summary>
        /// Behaves like GetSecureWebRequest(url, true); only the names in the log entries differ.
        /// </summary>
        public WebRequest GetSecureWebRequestWithCookieContainer(Uri url)
        {
            WebRequest webRequest;
            try
            {
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.GetSecureWebRequestWithCookieContainer",
                    "Enter", EventKind.Technical,
                    LogLevel.Debug);
                if (url == null)
                    throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(url));
                webRequest = CreateSecureWebRequest(url, true);
            }
            catch (ArgumentException ex)
            {
                _logger?.Log(ICSEventId.ICS0123, "WebRequestManager.GetSecureWebRequestWithCookieContainer",
                    ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw;
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                _logger?.Log(ICSEventId.ICS0133, "WebRequestManager.GetSecureWebRequestWithCookieContainer",
                    ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.GetSecureWebRequestWithCookieContainer",
                    "Exit", EventKind.Technical,
                    LogLevel.Debug);
            }

            return webRequest;
        }

        public void ResetCookieContainerForWebRequest(WebRequest webRequest)
        {
            try
            {
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.ResetCookieContainerForWebRequest", "Enter",
                    EventKind.Technical,
                    LogLevel.Debug);
                // A request that is not an HttpWebRequest is left unchanged.
                if (!(webRequest is HttpWebRequest httpWebRequest))
                    return;
                // Any cookies collected earlier are dropped along with the old container.
                httpWebRequest.CookieContainer = new CookieContainer();
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                _logger?.Log(ICSEventId.ICS0133, "WebRequestManager.ResetCookieContainerForWebRequest",
                    ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0133, ex);
            }
            finally
            {
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.ResetCookieContainerForWebRequest", "Exit",
                    EventKind.Technical,
                    LogLevel.Debug);
            }
        }


        private WebRequest CreateSecureWebRequest(Uri url, bool useCookieContainer)
        {
            WebRequest result;
            try
            {
                // Synced first, so the credentials read below reflect the current client
                // configuration.
                _clientConfigurationManager.SyncClientConfiguration();
                _logger?.Log(ICSEventId.ICSNone, "WebRequestManager.CreateSecureWebRequest",
                    "Application requested secure web request with url: " + url, EventKind.Technical,
                    LogLevel.Info);
                WebRequest request = WebRequest.Create(url);
                // The header is "Basic " plus Base64 of the UTF-8 bytes of "id:password". Example:
                // id "abc" and password "pw" give "Basic YWJjOnB3".
                string authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(
                               _clientConfigurationManager.ClientConfiguration.ClientIdTerminalMode + ":" +
                               Encryption.Decrypt(_clientConfigurationManager.ClientConfiguration
                                   .GetSyncedPassword())));
                request.Headers.Add(HttpRequestHeader.Authorization, authorization);
                foreach (var header in
                         SystemInformation.CreateAdditionalAppInfoHeaders(null))
                {
                    request.Headers.Add(header.Key, header.Value);
                }

                // A request that is not an HttpWebRequest is returned at once: it keeps the
                // headers but never gets a cookie container.
                if (!(request is HttpWebRequest httpWebRequest))
                    return request;
                if (useCookieContainer)
                {
                    // The container comes from CookieContainerHelper rather than being created
                    // here.
                    httpWebRequest.CookieContainer =
                        CookieContainerHelper.GetCookieContainer();
                }

                result = request;
            }
            catch (CryptographicException ex)
            {
                _logger?.Log(ICSEventId.ICS0010, "WebRequestManager.CreateSecureWebRequest",
                    "Encryption failed during create secure webrequest: " + ex.Message,
                    EventKind.Technical, LogLevel.Error,
                    ex);
                // A new CryptographicException carrying the ICS0010 text replaces the original,
                // which is kept as its inner exception.
                throw new CryptographicException(ICSEventId.ICS0010.ToText(), ex);
            }
            catch (NotSupportedException ex)
            {
                _logger?.Log(ICSEventId.ICS0145, "WebRequestManager.CreateSecureWebRequest",
                    "The request URL has an invalid scheme (url: " + url + "): " + ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (ArgumentNullException ex)
            {
                _logger?.Log(ICSEventId.ICS0123, "WebRequestManager.CreateSecureWebRequest", ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (System.Security.SecurityException ex)
            {
                _logger?.Log(ICSEventId.ICS0131, "WebRequestManager.CreateSecureWebRequest",
                    "Not allowed to access URL " + url + ". Reason: " + ex.Message, EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (EncoderFallbackException ex)
            {
                _logger?.Log(ICSEventId.ICS0139, "WebRequestManager.CreateSecureWebRequest", ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (WebException ex)
            {
                // The WebException status is logged next to the exception.
                string status = "Status: " + ex.Status.ToString();
                _logger?.Log(ICSEventId.ICS0133, "WebRequestManager.CreateSecureWebRequest, WebException status: ",
                    status, EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (InvalidOperationException ex)
            {
                _logger?.Log(ICSEventId.ICS0001, "WebRequestManager.CreateSecureWebRequest", ex.Message,
                    EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }
            catch (Exception ex)
            {
                _logger?.Log(ICSEventId.ICS0133, "WebRequestManager.CreateSecureWebRequest, unexpected exception: ",
                    ex.Message, EventKind.Technical,
                    LogLevel.Error, ex);
                throw;
            }

            return result;
        }
    }
}

/*
 * Uploads a file to a web service with HTTP Basic authentication and turns failures into the
 * program's own exception types. The two public senders validate their input, make sure the
 * address ends in a slash, give a new WebUpload the instance's proxy, and call a private upload
 * helper, retrying once if the connection was closed. Each helper builds the Authorization header
 * from GetAuthorizationBytes, adds app-info headers, uploads, and treats a non-empty
 * meltaNexErrorCode response header as a server error. Web failures that survive the retry go to
 * HandleWebException, which maps them to proxy, not-found, unavailable, authorization or generic
 * exceptions. The optional user proxy is the only instance state, read by the senders and by
 * HandleWebException.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// class to communicate with the meltaNex webservice
    /// </summary>
    class Communication
    {
        /// <summary>
        /// Gets or Sets the Proxy used by this instance
        /// 
        /// Only used if a user-proxy is set
        /// When set to null (default) will be retrieved from WebRequest (system-proxy)
        /// </summary>
        public IWebProxy Proxy
        {
            get
            {
                // Logs on every read whether the proxy comes from the application or from the
                // system, so each sender call writes this line at least once.
                Logger.Instance()?.Log(ICSEventId.ICSNone, "Communication.Proxy.get", (this.userProxy != null) ? "From App" : "From System", EventKind.Technical, LogLevel.Info);
                // With no user proxy set, the system proxy is returned instead, so assigning null
                // to the setter restores system-proxy behaviour.
                return this.userProxy ?? WebRequest.GetSystemWebProxy();
            }
            set
            {
                // Stores the value as given; the getter only decides later whether to fall back to
                // the system proxy.
                this.userProxy = value;
                Logger.Instance()?.Log(ICSEventId.ICSNone, "Communication.Proxy.set", "Set Proxy to: " + ObjectToStringHelper.ObjectToString(value), EventKind.Technical, LogLevel.Info);
            }
        }

        /// <summary>
        /// Backing store for Proxy; null means "use the system proxy".
        /// </summary>
        private IWebProxy userProxy;

        /// <summary>
        /// Builds the raw "userName:password" bytes for a Basic Authorization header; callers
        /// Base64-encode the result and prefix "Basic ". It never returns null: bad input throws
        /// instead.
        /// </summary>
        private static byte[] GetAuthorizationBytes(string userName, SecureString password)
        {
            byte[] result = null;
            try
            {
                // Both parts must be non-empty and their summed length must stay below
                // int.MaxValue, so the combined array size cannot overflow.
                if (!string.IsNullOrEmpty(userName) && userName.Length != 0 && password != null && password.Length != 0 && userName.Length + password.Length < int.MaxValue)
                {
                    // The colon separator is appended to the user name before encoding, so it ends
                    // up between the two parts.
                    byte[] bytes = Encoding.UTF8.GetBytes(userName + ":");
                    // The password comes out as bytes through the helper and is never turned into
                    // a managed string here.
                    byte[] passwordBytes = SecureStringHelper.GetAsByteArray(password);
                    // Example: user "ab" gives 3 bytes for "ab:"; if the helper yields 2 password
                    // bytes, the array is 5 long and the password starts at index 3.
                    byte[] credentialBytes = new byte[bytes.Length + passwordBytes.Length];
                    Array.Copy(bytes, 0, credentialBytes, 0, bytes.Length);
                    Array.Copy(passwordBytes, 0, credentialBytes, bytes.Length, passwordBytes.Length);
                    result = credentialBytes;
                }
                else
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.GetHttpWebRequestHeaderFieldAuthorizationFor", "Invalid Input Credentials", EventKind.Technical, LogLevel.Error);
                    throw new AuthorizationException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.GetHttpWebRequestHeaderFieldAuthorizationFor");
                }
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                // Exceptions derived from BaseException skip this handler; any other failure is
                // logged and wrapped in a CommonServiceException with ICS0001.
                Logger.Instance()?.Log(ICSEventId.ICS0001, "Communication.GetHttpWebRequestHeaderFieldAuthorizationFor", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
            return result;
        }

        /// <summary>
        /// Reads the server's application error code from the "meltaNexErrorCode" response header. An
        /// empty string means that no error was reported.
        /// </summary>
        private static string GetErrorCodeFromHeaders(WebHeaderCollection headers)
        {
            string result = string.Empty;
            if (headers == null || !headers.HasKeys())
            {
                return result;
            }
            // Array.IndexOf on the key array uses exact string equality, so the header name must
            // match "meltaNexErrorCode" including case.
            int errorCodeIndex = Array.IndexOf(headers.AllKeys, "meltaNexErrorCode");
            if (errorCodeIndex < 0)
            {
                return result;
            }
            // GetValues takes the key's position in AllKeys, which is why the index is looked up
            // first.
            string[] values = headers.GetValues(errorCodeIndex);
            if (values != null)
            {
                // If the header repeats, only its first value counts as the error code.
                result = values[0];
            }
            return result;
        }

        /// <summary>
        /// sends a file per webservice upload to the given server
        /// </summary>
        /// <param name="userName">User name to access upload location with</param>
        /// <param name="password">Password to access upload location with</param>
        /// <param name="fullWebServiceAddress">upload address for the POST method</param>
        /// <param name="filePath">Path to file to be uploaded</param>
        /// <returns>result according to webservice response</returns>
        public string SendFileToServer(string userName, SecureString password, string fullWebServiceAddress, string filePath)
        {
            // Credentials are checked first, so a call missing both credentials and file path is
            // reported as an AuthorizationException.
            if (string.IsNullOrEmpty(userName) || SecureStringHelper.IsNullOrEmpty(password))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0005, "Communication.SendFileToServer", "Invalid Input Credentials", EventKind.Technical, LogLevel.Error);
                throw new AuthorizationException(ICSEventId.ICS0005.ToText<ICSEventId>() + " Communication.SendFileToServer");
            }
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(fullWebServiceAddress))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.SendFileToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.SendFileToServer");
            }
            // HandleWebException reports the normalized address, the one that was actually used.
            fullWebServiceAddress = NormalizeAddress(fullWebServiceAddress);
            Logger.Instance()?.Log(ICSEventId.ICSNone, "Communication.SendFileToServer", "Sending file " + filePath + " to " + fullWebServiceAddress, EventKind.Technical, LogLevel.Info);
            // A single WebUpload serves both attempts and is disposed after success, retry or
            // failure.
            using (WebUpload webUpload = new WebUpload())
            {
                try
                {
                    // The proxy is copied onto the client before the first attempt, so the retry
                    // goes through the same proxy.
                    if (Proxy != null)
                    {
                        webUpload.Proxy = Proxy;
                    }
                    string result;
                    try
                    {
                        // Passing null data with a non-empty path makes the helper take its
                        // UploadFile branch.
                        result = UploadDataToServer(userName, password, "POST", webUpload, fullWebServiceAddress, null, filePath, "text/plain");
                    }
                    catch (WebException webException)
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0009, "Communication.SendFileToServer", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                        // Only a closed connection earns a retry; every other web failure goes
                        // straight to the outer handler for classification.
                        if (webException.Status != WebExceptionStatus.ConnectionClosed)
                        {
                            throw;
                        }
                        // Exactly one retry is made; a WebException from this second attempt is
                        // not caught here and reaches the outer handler.
                        result = UploadDataToServer(userName, password, "POST", webUpload, fullWebServiceAddress, null, filePath, "text/plain");
                    }
                    return result;
                }
                catch (WebException webException)
                {
                    // Turns the web failure into a typed exception and throws it.
                    HandleWebException(fullWebServiceAddress, webException, "Communication.SendFileToServer");
                    // Reached only if HandleWebException returned, which it does on no path.
                    return string.Empty;
                }
                catch (Exception exception) when (!(exception is BaseException))
                {
                    // Non-web failures not already derived from BaseException are wrapped in
                    // CommonServiceException with ICS0001.
                    Logger.Instance()?.Log(ICSEventId.ICS0001, "Communication.SendFileToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                    throw new CommonServiceException(ICSEventId.ICS0001, exception);
                }
            }
        }

        /// <summary>
        /// sends an lod-File per webservice upload to the given server
        /// </summary>
        /// <param name="userName">User name to access upload location with</param>
        /// <param name="password">Password to access upload location with</param>
        /// <param name="fullWebServiceAddress">upload address for the POST method</param>
        /// <param name="requestId">Request_id for webservice location</param>
        /// <param name="filePath">Path to file to be uploaded</param>
        /// <param name="partNr">partNumber</param>
        /// <param name="checkSum">checkSum</param>
        /// <returns>result according to webservice response</returns>
        public string SendLoDToServer(string userName, SecureString password, string fullWebServiceAddress, long requestId, string filePath, int partNr, string checkSum)
        {
            // Checks and error handling match SendFileToServer; the extra arguments are handed to
            // UploadLoDToServer, which turns them into the upload address and query string.
            if (string.IsNullOrEmpty(userName) || SecureStringHelper.IsNullOrEmpty(password))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0005, "Communication.SendLoDToServer", "Invalid Input Credentials", EventKind.Technical, LogLevel.Error);
                throw new AuthorizationException(ICSEventId.ICS0005.ToText<ICSEventId>() + " Communication.SendLoDToServer");
            }
            if (string.IsNullOrEmpty(filePath) || string.IsNullOrEmpty(fullWebServiceAddress))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.SendFileToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.SendLoDToServer");
            }
            // The trailing slash matters here because UploadLoDToServer appends the request id
            // straight onto this address.
            fullWebServiceAddress = NormalizeAddress(fullWebServiceAddress);
            Logger.Instance()?.Log(ICSEventId.ICSNone, "Communication.SendLoDToServer", "Sending lod-file " + filePath + " to " + fullWebServiceAddress + " ", EventKind.Technical, LogLevel.Info);
            using (WebUpload webUpload = new WebUpload())
            {
                try
                {
                    if (Proxy != null)
                    {
                        webUpload.Proxy = Proxy;
                    }
                    string result;
                    try
                    {
                        // The request id, part number and checksum travel with the file.
                        result = UploadLoDToServer(userName, password, "POST", webUpload, fullWebServiceAddress, requestId, filePath, partNr, checkSum, "text/plain");
                    }
                    catch (WebException webException)
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0009, "Communication.SendLoDToServer", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                        // As in SendFileToServer, a closed connection is retried once and anything
                        // else is classified by HandleWebException.
                        if (webException.Status != WebExceptionStatus.ConnectionClosed)
                        {
                            throw;
                        }
                        // The retry reuses the client; the helper clears the headers and
                        // overwrites the query values, so nothing is added twice.
                        result = UploadLoDToServer(userName, password, "POST", webUpload, fullWebServiceAddress, requestId, filePath, partNr, checkSum, "text/plain");
                    }
                    return result;
                }
                catch (WebException webException)
                {
                    HandleWebException(fullWebServiceAddress, webException, "Communication.SendLoDToServer");
                    return string.Empty;
                }
                catch (Exception exception) when (!(exception is BaseException))
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0001, "Communication.SendLoDToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                    throw new CommonServiceException(ICSEventId.ICS0001, exception);
                }
            }
        }

        /// <summary>
        /// Performs one authenticated upload, either of a file or of a byte array, and returns the
        /// response body decoded as UTF-8. A non-empty meltaNexErrorCode response header turns even
        /// a successful transfer into a ServerException.
        /// </summary>
        private static string UploadDataToServer(string userName, SecureString password, string method, WebClient webClient, string address, byte[] data, string filePath, string contentType)
        {
            // Credentials are checked before the client and address, so both problems together are
            // reported as an authorization failure.
            if (!string.IsNullOrEmpty(userName) && !SecureStringHelper.IsNullOrEmpty(password))
            {
                if (!string.IsNullOrEmpty(address) && webClient?.Headers != null && !string.IsNullOrEmpty(method))
                {
                    try
                    {
                        // Stops the client from sending the Windows identity, so only the explicit
                        // Basic header authenticates.
                        webClient.UseDefaultCredentials = false;
                        // Clearing first means a retry on the same client does not add a second
                        // Authorization or Content-Type value.
                        webClient.Headers.Clear();
                        byte[] bytes = GetAuthorizationBytes(userName, password);
                        // Standard HTTP Basic form: "Basic " followed by the Base64 of
                        // "userName:password".
                        string value = "Basic " + Convert.ToBase64String(bytes);
                        webClient.Headers.Add("Authorization", value);
                        webClient.Headers.Add("Content-Type", contentType);
                        // Extra headers describing the application are sent with every upload.
                        foreach (KeyValuePair<string, string> item in SystemInformation.CreateAdditionalAppInfoHeaders(null))
                        {
                            webClient.Headers.Add(item.Key, item.Value);
                        }
                        // With neither a path nor data there is nothing to send; the WebException
                        // thrown here is logged, rethrown and then classified by the caller like
                        // any other web failure.
                        if (string.IsNullOrEmpty(filePath) && data == null)
                        {
                            throw new WebException(ICSEventId.ICS0003.ToText<ICSEventId>(), WebExceptionStatus.UnknownError);
                        }
                        // A non-empty filePath wins: the file is uploaded and data is ignored;
                        // otherwise the byte array is sent.
                        string result = Encoding.UTF8.GetString(string.IsNullOrEmpty(filePath) ? webClient.UploadData(address, method, data) : webClient.UploadFile(address, method, filePath));
                        // Response headers are read after the call returns, so they belong to this
                        // request.
                        string errorCode = GetErrorCodeFromHeaders(webClient.ResponseHeaders);
                        if (!string.IsNullOrEmpty(errorCode))
                        {
                            ServerException exception = new ServerException(errorCode);
                            Logger.Instance()?.Log(ICSEventId.ICS0002, "Communication.UploadDataToServer", address + " : Server Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                            throw exception;
                        }
                        return result;
                    }
                    catch (WebException webException)
                    {
                        // Web failures are logged and rethrown unchanged, so the caller can test
                        // their Status for a retry.
                        Logger.Instance()?.Log(ICSEventId.ICS0009, "Communication.UploadDataToServer", "WebException: " + webException.Message, EventKind.Technical, LogLevel.Error, webException);
                        throw;
                    }
                    catch (Exception exception) when (!(exception is BaseException))
                    {
                        // Other exceptions not derived from BaseException are wrapped with
                        // ICS0001.
                        Logger.Instance()?.Log(ICSEventId.ICS0001, "Communication.UploadDataToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                        throw new CommonServiceException(ICSEventId.ICS0001, exception);
                    }
                }
                // Reached when the credentials are valid but the client, its headers, the address
                // or the method are missing.
                Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.UploadDataToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.UploadDataToServer");
            }
            // Reached when the user name or password is empty.
            Logger.Instance()?.Log(ICSEventId.ICS0005, "Communication.UploadDataToServer", "Invalid Input Credentials", EventKind.Technical, LogLevel.Error);
            throw new AuthorizationException(ICSEventId.ICS0005.ToText<ICSEventId>() + " Communication.UploadDataToServer");
        }

        /// <summary>
        /// Uploads one part of a file to address plus request id, with the part number and checksum
        /// as query parameters, and checks the response the same way as UploadDataToServer.
        /// </summary>
        private static string UploadLoDToServer(string userName, SecureString password, string method, WebClient webClient, string address, long requestId, string filePath, int partNr, string checkSum, string contentType)
        {
            if (!string.IsNullOrEmpty(userName) && !SecureStringHelper.IsNullOrEmpty(password))
            {
                // QueryString must also exist here because this upload adds query parameters.
                if (webClient?.Headers != null && webClient.QueryString != null && !string.IsNullOrEmpty(address) && !string.IsNullOrEmpty(method))
                {
                    try
                    {
                        webClient.UseDefaultCredentials = false;
                        webClient.Headers.Clear();
                        byte[] bytes = GetAuthorizationBytes(userName, password);
                        string value = "Basic " + Convert.ToBase64String(bytes);
                        webClient.Headers.Add("Authorization", value);
                        webClient.Headers.Add("Content-Type", contentType);
                        foreach (KeyValuePair<string, string> item in SystemInformation.CreateAdditionalAppInfoHeaders(null))
                        {
                            webClient.Headers.Add(item.Key, item.Value);
                        }
                        // Set replaces any earlier value, so a retry sends each parameter only
                        // once.
                        webClient.QueryString.Set("partNumber", partNr.ToString());
                        webClient.QueryString.Set("checkSum", checkSum);
                        // Only the combination of an empty path and a zero request id is rejected
                        // here; a null path with a non-zero id is caught by the next check.
                        if (string.IsNullOrEmpty(filePath) && requestId == 0)
                        {
                            throw new WebException(ICSEventId.ICS0003.ToText<ICSEventId>(), WebExceptionStatus.UnknownError);
                        }
                        // Example: address "upload/" with requestId 42 gives "upload/42"; a zero
                        // id gives "upload/0".
                        string uploadAddress = address + requestId.ToString();
                        if (filePath == null)
                        {
                            Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.UploadLoDToServer", "filePath is null in Communication.UploadLoDToServer", EventKind.Technical, LogLevel.Error);
                            throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " filePath is null in Communication.UploadLoDToServer");
                        }
                        // Always a file upload; unlike UploadDataToServer there is no byte-array
                        // branch.
                        string result = Encoding.UTF8.GetString(webClient.UploadFile(uploadAddress, method, filePath));
                        string errorCode = GetErrorCodeFromHeaders(webClient.ResponseHeaders);
                        if (!string.IsNullOrEmpty(errorCode))
                        {
                            ServerException exception = new ServerException(errorCode);
                            // The logged address includes the request id, so the failing part can
                            // be identified.
                            Logger.Instance()?.Log(ICSEventId.ICS0002, "Communication.UploadLoDToServer", uploadAddress + "  Server Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                            throw exception;
                        }
                        return result;
                    }
                    catch (WebException webException)
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0009, "Communication.UploadLoDToServer", "WebException: " + webException.Message, EventKind.Technical, LogLevel.Error, webException);
                        throw;
                    }
                    catch (Exception exception) when (!(exception is BaseException))
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0001, "Communication.UploadLoDToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                        throw new CommonServiceException(ICSEventId.ICS0001, exception);
                    }
                }
                Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.UploadLoDToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.UploadLoDToServer");
            }
            Logger.Instance()?.Log(ICSEventId.ICS0005, "Communication.UploadLoDToServer", "Invalid Input Credentials", EventKind.Technical, LogLevel.Error);
            throw new AuthorizationException(ICSEventId.ICS0005.ToText<ICSEventId>() + " Communication.UploadLoDToServer");
        }

        /// <summary>
        /// Maps a WebException to a program exception and always throws. The order of the checks
        /// decides the type: proxy authentication (407), then not found (404), then unavailable
        /// (503, name resolution or connect failure), then unauthorized, then a generic error.
        /// </summary>
        private void HandleWebException(string address, WebException webException, string source)
        {
            if (address == null || webException == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "Communication.HandleWebException", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText<ICSEventId>() + " Communication.HandleWebException");
            }
            // A 407 counts only as a protocol error whose message contains the text "407"; the
            // status codes here are found by searching the message text.
            if (webException.Status == WebExceptionStatus.ProtocolError && webException.Message.Contains("407"))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0008, source, "Proxy exception for webservice: " + address + " " + webException.Message, EventKind.Technical, LogLevel.Error, webException);
                string message = ICSEventId.ICS0008.ToText<ICSEventId>() + "-Proxy exception, see inner exception for details";
                // Goes through the Proxy property, so the reported address comes from the system
                // proxy when no user proxy is set.
                IWebProxy proxy = Proxy;
                string proxyAddress;
                // The proxy address for the failing service is attached to the exception, or an
                // empty string if none can be had.
                if (proxy == null || (proxyAddress = proxy.GetProxy(new Uri(address)).AbsoluteUri) == null)
                {
                    proxyAddress = string.Empty;
                }
                throw new ProxyException(message, webException, proxyAddress);
            }
            // Matched on message text alone, whatever the status, so a 404 message takes priority
            // over the checks below.
            if (webException.Message.Contains("404"))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0003, source, "Service not found: " + address + " " + webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new ServiceNotFoundException(ICSEventId.ICS0003.ToText<ICSEventId>() + "-Server not available", webException);
            }
            // Anything not marked as unavailable falls to the authorization test or the generic
            // error; the unavailable cases skip this block.
            if (!webException.Message.Contains("503") && webException.Status != WebExceptionStatus.NameResolutionFailure && webException.Status != WebExceptionStatus.ConnectFailure)
            {
                // Only a protocol error whose response carries 401 counts as an authorization
                // failure.
                if (IsAuthorizationFailure(webException))
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0005, source, "Authorization error for :" + address, EventKind.Technical, LogLevel.Error, webException);
                    throw new AuthorizationException(ICSEventId.ICS0005.ToText<ICSEventId>() + "-Authorization failed", webException);
                }
                Logger.Instance()?.Log(ICSEventId.ICS0009, source, "Unknown error for: " + address, EventKind.Technical, LogLevel.Error, webException);
                // Fallback for all other web failures; the original exception is kept as the inner
                // exception.
                throw new CommonServiceException(ICSEventId.ICS0009.ToText<ICSEventId>() + "-Unknown error, see inner Web exception for details", webException);
            }
            Logger.Instance()?.Log(ICSEventId.ICS0007, source, "Server unavailable: " + address, EventKind.Technical, LogLevel.Error, webException);
            // Used for a 503 message, an unresolvable host name or a refused connection.
            throw new ServerUnavailableException(ICSEventId.ICS0007.ToText<ICSEventId>() + "-Server not available", webException);
        }

        /// <summary>
        /// True only for a protocol error whose HTTP response has status 401 Unauthorized; null
        /// input or a missing response gives false.
        /// </summary>
        private static bool IsAuthorizationFailure(WebException webException)
        {
            if (webException != null && webException.Status == WebExceptionStatus.ProtocolError)
            {
                // A protocol error carries the server's response; its status code is read from the
                // HTTP response object.
                HttpWebResponse httpWebResponse = (HttpWebResponse)webException.Response;
                if (httpWebResponse != null)
                {
                    return httpWebResponse.StatusCode == HttpStatusCode.Unauthorized;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a trailing slash unless the address is empty, already ends in "/", or ends in
        /// "outlets" in any letter case. Example: "svc" becomes "svc/", while "svc/Outlets" and
        /// "svc/" stay as they are.
        /// </summary>
        private static string NormalizeAddress(string address)
        {
            if (!string.IsNullOrEmpty(address) && !address.EndsWith("/", StringComparison.Ordinal) && !address.EndsWith("outlets", StringComparison.OrdinalIgnoreCase))
            {
                return address + "/";
            }
            return address;
        }
    }
}

/*
 * Sends authenticated HTTP requests to the web services described by WebService and returns either
 * the response text or the response deserialized from JSON, with optional encryption of the
 * exchange. Each public call checks the credentials and builds Basic authorization headers plus
 * app info headers. It then sends either a plain request through SendHttpWebRequest or an
 * encrypted one through SendCipherHttpWebRequest, and switches from plain to encrypted when the
 * server rejects an unencrypted call. The encrypted path keeps state on the instance: a server
 * public key, checked against a local certificate, and an AES key derived from the password and
 * sent RSA-encrypted. These must exist before a request is built and are used again to decrypt the
 * reply. Both paths go through SendAndGetResponse, which turns HTTP failures and the server's
 * error headers into specific exceptions; file uploads to plain services are passed to a separate
 * Communication object.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Runtime.Serialization;
using System.Security;
using System.Text;
using WebRequest = System.Net.WebRequest;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// Implements ICommunication over HttpWebRequest. Key material is kept between calls, so later
    /// encrypted calls on the same instance reuse the fetched public key and AES key instead of
    /// fetching them again.
    /// </summary>
    internal class CipherCommunication : IDisposable, ICommunication
    {
        #region Properties
        /// <summary>
        /// Gets the same proxy as this class through the Proxy setter. It carries out file and LoD
        /// uploads for services whose Ciphering flag is off.
        /// </summary>
        private Communication CommunicationOld { get; }

        /// <summary>
        /// The password that is used as seed for the AES key generation.
        /// </summary>
        private SecureString SeedForAesKeyGeneration { get; set; }

        /// <summary>
        /// The optional proxy settings.
        /// </summary>
        public IWebProxy Proxy
        {
            // Returns the proxy set by the app. When none was set, it looks up the system proxy
            // again on each read. CreateHttpWebRequest and the error logging both read this
            // property.
            get
            {
                Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.Proxy.get", this.iWebProxy != null ? "From App" : "From System", EventKind.Technical, LogLevel.Info);
                return this.iWebProxy ?? WebRequest.GetSystemWebProxy();
            }
            set
            {
                // The value is stored for later reads and passed on to CommunicationOld, so
                // uploads through that object use the same proxy. After setting null, the next
                // read returns the system proxy.
                this.iWebProxy = value;
                this.CommunicationOld.Proxy = value;
                Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.Proxy.set", string.Format("Set Proxy to: {0}", value.ObjectToString()), EventKind.Technical, LogLevel.Info);
            }
        }
        #endregion

        #region Constructor
        public CipherCommunication()
        {
            this.CommunicationOld = new Communication();
        }
        #endregion

        #region Public Methods

        public void Dispose()
        {
            // SeedForAesKeyGeneration holds the same SecureString instance that the last
            // key-creating call received as password, so this disposes the caller's object. It is
            // null if no AES key was ever created.
            this.SeedForAesKeyGeneration?.Dispose();
        }

        /// <summary>
        /// Sends a request with no body and deserializes the JSON text of the reply into T.
        /// Credentials are checked outside the try, so an AuthorizationException from that check
        /// leaves this method unwrapped.
        /// </summary>
        public T GetServerResponse<T>(string userName, SecureString password, WebService webService)
        {
            CheckCredentials(userName, password, "CipherCommunication.GetServerResponse<T>");
            if (webService == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.GetServerResponse<T>", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.GetServerResponse<T>");
            }

            // Any ContentType above zero asks for text/plain, and anything else asks for
            // application/json. For example, a ContentType of 0 gives Accept application/json. The
            // outgoing content type stays JSON in both cases.
            var acceptsPlainText = webService.ContentType > 0;
            T serverResponse;

            try
            {
                Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.GetServerResponse<T>", string.Format("Server response: {0} ", acceptsPlainText), EventKind.Technical, LogLevel.Info);
                // Passes null as data. A plain non-GET request therefore goes out with
                // Content-Length 0, and an encrypted one carries only the key fields in its DTO.
                serverResponse = SerializationJSON.DeserializeJSON<T>(SendServerRequest(userName, password, webService, null, acceptsPlainText ? "text/plain" : "application/json"));
            }
            catch (Exception deserializationException) when (deserializationException is SerializationException || deserializationException is InvalidDataContractException)
            {
                // Serialization and data contract errors that reach here map to ICS0004. Any other
                // exception not derived from BaseException maps to ICS0001 in the next catch.
                Logger.Instance()?.Log(ICSEventId.ICS0004, "CipherCommunication.GetServerResponse<T>", deserializationException.Message, EventKind.Technical, LogLevel.Error, deserializationException);
                throw new CommonServiceException(ICSEventId.ICS0004, deserializationException);
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.GetServerResponse<T>", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }

            return serverResponse;
        }

        public string SendDataToServer(string userName, SecureString password, WebService webService, object dataToSend)
        {
            // Same as SendServerRequest with its default Accept value of application/json.
            return SendServerRequest(userName, password, webService, dataToSend);
        }

        /// <summary>
        /// Checks the input, builds the headers once, then picks the transport. Services marked
        /// Ciphering go straight to the encrypted path. Others try a plain request first and resend
        /// it encrypted when ThrowSpecificWebException turns the server's answer into a
        /// CipheringUncipheredRequestException.
        /// </summary>
        public String SendServerRequest(String userName, SecureString password, WebService webService, Object dataToSend, String accept = "application/json")
        {
            try
            {
                CheckCredentials(userName, password, "CipherCommunication.SendServerRequest");
                if (webService == null)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.SendServerRequest", "Invalid Input", EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.SendServerRequest");
                }

                // The authorization headers come first, and the app info headers are added to the
                // same dictionary. If a plain attempt is followed by an encrypted one, the
                // dictionary is reused unchanged.
                Dictionary<String, String> headerDictionary = CreateAuthorizationHeaders(userName, password, webService.IsDealerspeed);
                headerDictionary = SystemInformation.CreateAdditionalAppInfoHeaders(headerDictionary);
                if (webService.Ciphering)
                    return this.SendCipherHttpWebRequest(userName, password, webService, headerDictionary, accept, "application/json; charset=utf-8", dataToSend);

                string httpResponse;
                try
                {
                    httpResponse = this.SendHttpWebRequest(webService, headerDictionary, accept, "application/json; charset=utf-8", dataToSend);
                }
                catch (CipheringUncipheredRequestException ex)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0015, "CipherCommunication.SendServerRequest", ex.Message, EventKind.Technical, LogLevel.Warning, ex);
                    // The warning is logged under ICS0015. The same user, headers, Accept value
                    // and data are then sent again, this time encrypted.
                    return this.SendCipherHttpWebRequest(userName, password, webService, headerDictionary, accept, "application/json; charset=utf-8", dataToSend);
                }
                return httpResponse;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.SendServerRequest", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// For a plain service, the upload goes to CommunicationOld with the full address. For a
        /// service with Ciphering on, control leaves the try block and ends in the
        /// NotImplementedException below, whose message is the relative address.
        /// </summary>
        public string SendFileToServer(string userName, SecureString password, WebService webService, string filePath)
        {
            // The check runs before the try, so its AuthorizationException is never wrapped by the
            // catch below.
            CheckCredentials(userName, password, "CipherCommunication.SendFileToServer");
            try
            {
                if (webService == null || string.IsNullOrEmpty(filePath))
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.SendFileToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.SendFileToServer");
                }
                else if (!webService.Ciphering)
                {
                    Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.SendFileToServer", "Sending " + filePath + "  to " + webService.FullWebServiceAddress, EventKind.Technical, LogLevel.Info);
                    return this.CommunicationOld.SendFileToServer(userName, password, webService.FullWebServiceAddress, filePath);
                }
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.SendFileToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }
            // Reached only when the input is valid and webService.Ciphering is true, because every
            // other path has already returned or thrown.
            Logger.Instance()?.Log(ICSEventId.ICS0145, "CipherCommunication.SendFileToServer", "NotImplementedException", EventKind.Technical, LogLevel.Error);
            throw new NotImplementedException(webService.RelativeWebServiceAddress);
        }

        /// <summary>
        /// Works like SendFileToServer, but also passes the request id, part number and checksum of
        /// a single part on to CommunicationOld.
        /// </summary>
        public string SendLoDToServer(string userName, SecureString password, WebService webService, long requestId, string filePath, int partNr, string checkSum)
        {
            CheckCredentials(userName, password, "CipherCommunication.SendLoDToServer");
            try
            {
                if (webService == null || string.IsNullOrEmpty(filePath))
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.SendLoDToServer", "Invalid Input", EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.SendLoDToServer");
                }
                else if (!webService.Ciphering)
                {
                    Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.SendLoDToServer", "Sending " + filePath + "  to " + webService.FullWebServiceAddress, EventKind.Technical, LogLevel.Info);
                    return this.CommunicationOld.SendLoDToServer(userName, password, webService.FullWebServiceAddress, requestId, filePath, partNr, checkSum);
                }
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.SendLoDToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }
            Logger.Instance()?.Log(ICSEventId.ICS0145, "CipherCommunication.SendLoDToServer", "NotImplementedException", EventKind.Technical, LogLevel.Error);
            throw new NotImplementedException(webService.RelativeWebServiceAddress);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the Basic authorization headers. For Dealerspeed services, the Authorization
        /// header carries a fixed literal pair and the user's own credentials go in
        /// DS-Authorization. For all other services, the user's credentials go in Authorization. In
        /// both cases the value is the word Basic followed by the Base64 of the credential bytes.
        /// </summary>
        private static Dictionary<String, String> CreateAuthorizationHeaders(String userName, SecureString password, Boolean isDealerspeed)
        {
            CheckCredentials(userName, password, "CipherCommunication.CreateAuthorizationHeaders");
            try
            {
                Byte[] credentialBytes = CipherCommunication.GetHttpWebRequestHeaderFieldAuthorizationFor(userName, password);
                Dictionary<String, String> headerDictionary = new Dictionary<String, String>();
                if (isDealerspeed)
                {
                    headerDictionary.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("PROXY_USER:PROXY_PASSWORD")));
                    // LogRequestHeaders and LogError both mask the Authorization and
                    // DS-Authorization values with *** before anything is logged.
                    headerDictionary.Add("DS-Authorization", "Basic " + Convert.ToBase64String(credentialBytes));
                }
                else
                    headerDictionary.Add("Authorization", "Basic " + Convert.ToBase64String(credentialBytes));
                return headerDictionary;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.CreateAuthorizationHeaders", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Transmit content via http 
        /// </summary>
        /// <param name="webService">The web service.</param>
        /// <param name="headerDictionary">The header dictionary.</param>
        /// <param name="acceptDataType">The accept data type (optional).</param>
        /// <param name="contentType">The content type (optional).</param>
        /// <param name="dataToSend">The optional data as object to send.</param>
        /// <returns></returns>
        /// <exception cref="InvalidDataContractException">If the object is not known to data contract serialization.</exception>
        /// <exception cref="CommonServiceException">If something fails.</exception>
        private string SendHttpWebRequest(WebService webService, Dictionary<String, String> headerDictionary, String acceptDataType = null, String contentType = null, Object dataToSend = null)
        {
            if (webService == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.SendHttpWebRequest", "Invalid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.SendHttpWebRequest");
            }

            try
            {
                // Builds the request with the given headers and writes dataToSend as the body when
                // it is not null. It then reads the whole reply as UTF-8 text; a null response or
                // null stream yields an empty string instead.
                HttpWebRequest httpWebRequest = this.CreateHttpWebRequest(webService, headerDictionary, acceptDataType, contentType);
                HttpWebResponse webResponse = this.SendAndGetResponse(httpWebRequest, dataToSend);
                Stream responseStream = webResponse?.GetResponseStream();

                if (responseStream == null)
                {
                    return string.Empty;
                }

                string httpResponse = new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
                // The response is closed only after its body has been read to the end.
                webResponse.Close();
                return httpResponse;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.SendHttpWebRequest", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Sends an encrypted request. The keys are checked or fetched first, and the request is
        /// marked with the meltaNexEncryption header. The data is then wrapped in a
        /// CipherCommunicationRequestDTO, and the reply body is decrypted with the current AES key.
        /// </summary>
        private String SendCipherHttpWebRequest(String userName, SecureString password, WebService webService, Dictionary<String, String> headerDictionary, String acceptDataType = null, String contentType = null, Object dataToSend = null, int retryCount = 0)
        {
            // Runs outside the try, so an AuthorizationException from missing credentials reaches
            // the caller unwrapped.
            CheckCredentials(userName, password, "CipherCommunication.SendCipherHttpWebRequest");
            try
            {
                if (webService == null)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.SendCipherHttpWebRequest", null, EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0123);
                }
                // Must run before CreateCipherCommunicationRequest, which reads DynamicPublicKey,
                // AesKey and AesKeyEncrypted. On the first encrypted call of an instance, this
                // step fetches and checks the server key.
                this.CheckAndUpdateKeys(userName, password, webService.Environment);
                HttpWebRequest httpWebRequest = this.CreateHttpWebRequest(webService, headerDictionary, acceptDataType, contentType);
                // Added after the dictionary headers, this header with value true marks the
                // request as carrying the encrypted DTO.
                AddHeader(httpWebRequest, "meltaNexEncryption", "true");

                HttpWebResponse httpWebResponse;
                try
                {
                    var cipherCommunicationRequestDto = this.CreateCipherCommunicationRequest(dataToSend);
                    httpWebResponse = this.SendAndGetResponse(httpWebRequest, cipherCommunicationRequestDto);
                }
                catch (CipheringException ex)
                {
                    // A CipheringException from building or sending the DTO causes a retry. The
                    // public key is fetched again, which also builds a new AES key, and the whole
                    // request is rebuilt. A call with retryCount 0 sends once, a failure retries
                    // with 1, then with 2, and a failure at 2 is rethrown. That makes at most
                    // three sends, and the log counts attempts from 1.
                    Logger.Instance()?.Log(ICSEventId.ICS0015, "CipherCommunication.SendCipherHttpWebRequest", $"Tried sending cipherhttprequest the {retryCount + 1}st/nd/rd time. Maximum is 2. Error reason: {ex.Message}", EventKind.Technical, LogLevel.Warning, ex);
                    if (retryCount < 2)
                    {
                        this.GetDynamicPublicKeyFromServer(userName, password, webService.Environment);
                        return this.SendCipherHttpWebRequest(userName, password, webService, headerDictionary, acceptDataType, contentType, dataToSend, retryCount + 1);
                    }
                    throw;
                }
                // Decrypts with AesKey as it stands after the send, which is the key that built
                // this request's DTO.
                return this.DecryptCipherResponse(httpWebResponse);
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.SendCipherHttpWebRequest", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Sends created http web request and gets response.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        /// <param name="dataToSend">The data to send.</param>
        /// <returns></returns>
        private HttpWebResponse SendAndGetResponse(HttpWebRequest httpWebRequest, Object dataToSend)
        {
            Stream requestStream = null;
            try
            {
                if (httpWebRequest == null)
                {
                    Logger.Instance().Log(ICSEventId.ICS0123, "CipherCommunication.SendAndGetResponse", "Invalid Input", EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.SendAndGetResponse");
                }

                // When there is a body, the object is turned into bytes by ObjectToByteArray.
                // ContentLength is set before GetRequestStream because HttpWebRequest does not
                // allow changing it once the request stream has been obtained.
                if (dataToSend != null)
                {
                    try
                    {
                        var bytes = ObjectToStringHelper.ObjectToByteArray(dataToSend);
                        httpWebRequest.ContentLength = bytes.Length;
                        requestStream = httpWebRequest.GetRequestStream();
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                    catch (InvalidDataContractException e)
                    {
                        // These catches only log under their own event ids and rethrow. The outer
                        // catch then wraps anything not derived from BaseException as ICS0001.
                        Logger.Instance().Log(ICSEventId.ICS0135, "CipherCommunication.SendAndGetResponse", e.Message, EventKind.Technical, LogLevel.Error, e);
                        throw;
                    }
                    catch (SerializationException e)
                    {
                        Logger.Instance().Log(ICSEventId.ICS0144, "CipherCommunication.SendAndGetResponse", e.Message, EventKind.Technical, LogLevel.Error, e);
                        throw;
                    }
                    catch (Exception e)
                    {
                        Logger.Instance().Log(ICSEventId.ICS0001, "CipherCommunication.SendAndGetResponse", e.Message, EventKind.Technical, LogLevel.Error, e);
                        throw;
                    }
                }
                else if (httpWebRequest.Method != "GET")
                {
                    // Without a body Mono sends no Content-Length at all (.NET sends 0), and servers may answer 411.
                    httpWebRequest.ContentLength = 0;
                }
                Logger.Instance().Log(ICSEventId.ICSNone, "CipherCommunication.SendAndGetResponse", string.Format("Sending http request to {0}", httpWebRequest.RequestUri), EventKind.Technical, LogLevel.Info);
                // Logged at Debug level with the credential headers masked. In the encrypted path,
                // dataToSend here is the request DTO, not the caller's plain data.
                LogRequestHeaders(httpWebRequest, dataToSend);
                // GetResponse throws a WebException for an error status, which the catch below
                // maps to an exception. A successful response still passes through
                // HandleErrorsAndLogs, because the server's error header is checked there.
                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                HandleErrorsAndLogs(httpWebRequest, httpWebResponse);
                return httpWebResponse;
            }
            catch (WebException exception)
            {
                // HandleWebException always throws. It raises either a specific exception from
                // ThrowSpecificWebException or a CommonServiceException.
                HandleWebException(httpWebRequest, exception);
                throw;
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance().Log(ICSEventId.ICS0001, "CipherCommunication.SendAndGetResponse", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }
            finally
            {
                // Closes the request stream on every exit. The stream is still null when no body
                // was written.
                requestStream?.Close();
            }
        }

        /// <summary>
        ///     Creates a HTTP web request.
        /// </summary>
        /// <param name="webService">The web service.</param>
        /// <param name="headerDictionary">The user name and password have to be transmitted as header parameters (string represenation of SecureString).</param>
        /// <param name="acceptDataType">Type of the accept data.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <returns></returns>
        private HttpWebRequest CreateHttpWebRequest(WebService webService, Dictionary<String, String> headerDictionary, String acceptDataType = null, String contentType = null)
        {
            if (webService == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.CreateHttpWebRequest", "Invlaid Input", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.CreateHttpWebRequest");
            }
            try
            {
                // WebRequest.Create picks the request type from the URI scheme, so the cast only
                // holds for http and https addresses. Any other scheme fails the cast and ends in
                // ICS0001 through the catch.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(webService.FullWebServiceAddress);
                // The method string is the name of the HttpMethod enum member for
                // WebServiceMethodType. A value with no matching member gives null, which the
                // Method setter rejects, ending in ICS0001.
                httpWebRequest.Method = Enum.GetName(typeof(HttpMethod), webService.WebServiceMethodType);
                // Each request asks for its connection to be closed afterwards instead of kept
                // open for reuse.
                httpWebRequest.KeepAlive = false;

                if (acceptDataType != null)
                {
                    httpWebRequest.Accept = acceptDataType;
                }

                // Reads the Proxy property, so the system proxy is used when the app has set none.
                httpWebRequest.Proxy = this.Proxy;

                if (!String.IsNullOrEmpty(contentType))
                {
                    httpWebRequest.ContentType = contentType;
                }

                // The dictionary headers are added last, after Accept and ContentType have been
                // set through their properties.
                AddHeaders(httpWebRequest, headerDictionary);
                return httpWebRequest;
            }
            catch (Exception ex) when (!(ex is CommonServiceException))
            {
                if (ex is UriFormatException)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0124, "CipherCommunication.CreateHttpWebRequest", "URI format exception (url: " + webService.FullWebServiceAddress + ")." + "Server Error: " + ex.Message, EventKind.Technical, LogLevel.Error, ex);
                    throw new CommonServiceException(ICSEventId.ICS0124, ex);
                }
                else if (ex is SecurityException)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0131, "CipherCommunication.CreateHttpWebRequest", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                    throw new CommonServiceException(ICSEventId.ICS0131, ex);
                }
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.CreateHttpWebRequest", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Syncronous Add of a header in http 
        /// </summary>
        /// <param name="httpWebRequest">Request - where to add the header</param>
        /// <param name="headerName">Header name</param>
        /// <param name="headerValue">Header value</param>
        private static void AddHeader(HttpWebRequest httpWebRequest, String headerName, String headerValue)
        {
            // A null request or an empty header name only logs a warning. The header is then
            // missing, and no exception is raised.
            if (httpWebRequest != null && !string.IsNullOrEmpty(headerName))
            {
                if (httpWebRequest.Headers == null)
                {
                    httpWebRequest.Headers = new WebHeaderCollection();
                }

                // Headers.Add appends to an existing header of the same name instead of replacing
                // it.
                httpWebRequest.Headers.Add(headerName, headerValue);
            }
            else
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.AddHeader", "Invalid Input", EventKind.Technical, LogLevel.Warning);
            }
        }
        /// <summary>
        /// Add the Header pairs to the WebRequest
        /// </summary>
        /// <param name="httpWebRequest">The HTTP request.</param>
        /// <param name="headerDictionary">The header dictionary.</param>
        private static void AddHeaders(HttpWebRequest httpWebRequest, Dictionary<String, String> headerDictionary)
        {
            // A null dictionary only logs a warning, and the request is then built without the
            // authorization and app info headers.
            if (httpWebRequest != null && headerDictionary != null)
            {
                if (httpWebRequest.Headers == null)
                {
                    httpWebRequest.Headers = new WebHeaderCollection();
                }
                // Header names that HttpWebRequest reserves for its own properties, such as Accept
                // or Content-Type, make Headers.Add throw ArgumentException. Those values
                // therefore have to go through the properties set in CreateHttpWebRequest.
                foreach (String key in headerDictionary.Keys)
                {
                    httpWebRequest.Headers.Add(key, headerDictionary[key]);
                }
            }
            else
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.AddHeaders", "Invalid Input", EventKind.Technical, LogLevel.Warning);
            }
        }

        /// <summary>
        /// Creates the Basic Auth content out of user name and password.
        /// </summary>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        /// <exception cref="AuthorizationException"></exception>
        private static Byte[] GetHttpWebRequestHeaderFieldAuthorizationFor(String userName, SecureString password)
        {
            try
            {
                // Rejects an empty user name, a password that IsNullOrEmpty reports as empty, and
                // a combined length that reaches Int32.MaxValue, each with an
                // AuthorizationException under ICS0123.
                if (string.IsNullOrEmpty(userName) || userName.Length == 0 || password.IsNullOrEmpty() || userName.Length + (Int32)password.Length >= Int32.MaxValue)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.GetHttpWebRequestHeaderFieldAuthorizationFor", "Invalid Input", EventKind.Technical, LogLevel.Error);
                    throw new AuthorizationException(ICSEventId.ICS0123.ToText() + " CipherCommunication.GetHttpWebRequestHeaderFieldAuthorizationFor");
                }

                // The layout is the UTF-8 user name, then a colon, then the password bytes from
                // GetAsByteArray. For example, user name ab gives the 3 bytes of ab:, so with a
                // password of n bytes the result holds 3 + n bytes.
                Byte[] userNameBytes = Encoding.UTF8.GetBytes(userName + ":");
                Byte[] passwordBytes = password.GetAsByteArray();
                Byte[] credentialBytes = new Byte[userNameBytes.Length + passwordBytes.Length];
                Array.Copy(userNameBytes, 0, credentialBytes, 0, userNameBytes.Length);
                Array.Copy(passwordBytes, 0, credentialBytes, userNameBytes.Length, passwordBytes.Length);
                return credentialBytes;
            }
            catch (Exception ex) when (!(ex is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.GetHttpWebRequestHeaderFieldAuthorizationFor", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Copies every request header into a new collection, replacing the Authorization and
        /// DS-Authorization values with *** so neither value appears in this log line.
        /// </summary>
        private static void LogRequestHeaders(WebRequest webRequest, Object dataToSend)
        {
            WebHeaderCollection headersToWrite = new WebHeaderCollection();
            foreach (String key in webRequest.Headers.Keys)
            {
                if (key != "Authorization" && key != "DS-Authorization")
                {
                    string value = webRequest.Headers[key];
                    headersToWrite.Add(key, value);
                }
                else
                    headersToWrite.Add(key, "***");
            }
            // Logged at Debug level with the caller name of SendAndGetResponse, its only caller.
            // The data part is added only when a body object exists.
            Logger.Instance().Log(ICSEventId.ICSNone, "CipherCommunication.SendAndGetResponse", dataToSend == null ? string.Format("Request header: {0}", headersToWrite) : string.Format("Request header: {0} Data: {1}", headersToWrite, dataToSend.ObjectToString()), EventKind.Technical, LogLevel.Debug);
        }

        /// <summary>
        /// Receives the web response and check for respective error codes and logs.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP web request.</param>
        /// <param name="httpWebResponse">The HTTP web response.</param>
        private void HandleErrorsAndLogs(HttpWebRequest httpWebRequest, HttpWebResponse httpWebResponse)
        {
            if (httpWebRequest == null || httpWebResponse == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.HandleErrorsAndLogs", "Invalid Inputl", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.HandleErrorsAndLogs");
            }
            // The server can signal an error in the meltaNexErrorCode header even when the HTTP call
            // itself succeeded.
            String errorCode = GetHeaderValue(httpWebResponse.Headers, "meltaNexErrorCode");

            if (!string.IsNullOrEmpty(errorCode))
            {
                // The code 0A_ILZ5193 becomes a CipheringInvalidException. Any other non-empty
                // code becomes a ServerException built from the code.
                Exception exception = errorCode == "0A_ILZ5193"
                    ? (Exception)new CipheringInvalidException("0A_ILZ5193 Server error.")
                    : new ServerException(errorCode);

                // LogError reads the response body for the log, so the body is consumed before the
                // exception leaves this method. If LogError itself fails, its
                // CommonServiceException is thrown instead of this one.
                this.LogError(httpWebRequest, httpWebResponse, exception);
                Logger.Instance()?.Log(ICSEventId.ICS0009, "CipherCommunication.HandleErrorsAndLogs", httpWebRequest.Address.AbsoluteUri + " Server Error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw exception;
            }

            // With no error header, only the status description is logged, and the response goes
            // back to the caller with its body unread.
            Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.HandleErrorsAndLogs", httpWebResponse.StatusDescription, EventKind.Technical, LogLevel.Info);
        }

        /// <summary>
        /// The shared entry check used by most methods. It throws AuthorizationException with
        /// ICS0005 and the caller's name for an empty user name or a password that IsNullOrEmpty
        /// reports as empty.
        /// </summary>
        private static void CheckCredentials(String userName, SecureString password, String caller)
        {
            if (String.IsNullOrEmpty(userName) || password.IsNullOrEmpty())
            {
                Logger.Instance()?.Log(ICSEventId.ICS0005, caller, "Input Credentials Invalid", EventKind.Technical, LogLevel.Error);
                throw new AuthorizationException(ICSEventId.ICS0005.ToText() + " - " + caller);
            }
        }

        /// <summary>
        /// Gets the content of the string out of the webHeaderCollection
        /// </summary>
        /// <param name="headers">The web header collection.</param>
        /// <param name="headerName">Name of the header.</param>
        /// <returns></returns>
        private static String GetHeaderValue(WebHeaderCollection headers, String headerName)
        {
            var returnValue = string.Empty;
            if (headers != null && headers.HasKeys())
            {
                // Array.IndexOf compares names with plain string equality, so the lookup is
                // case-sensitive. Only the first element of GetValues is returned, and a missing
                // header or empty collection gives an empty string.
                var index = Array.IndexOf(headers.AllKeys, headerName);
                if (index >= 0)
                {
                    var values = headers.GetValues(index);
                    returnValue = values?[0];
                }
                return returnValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="httpWebRequest">The HTTP request.</param>
        /// <param name="webResponse">The web response.</param>
        /// <param name="exception">The exception.</param>
        private void LogError(HttpWebRequest httpWebRequest, WebResponse webResponse, Exception exception = null)
        {
            try
            {
                var requestHeaderText = string.Empty;
                var logHttpRequestString = string.Empty;
                // Builds a dump of the request's properties. The Authorization and
                // DS-Authorization values are replaced by *** through string replacement in the
                // header text.
                if (httpWebRequest != null)
                {
                    var authorizationValue = httpWebRequest.Headers?.Get("Authorization");
                    var dsAuthorizationValue = httpWebRequest.Headers?.Get("DS-Authorization");
                    // Replacement works on the header text as a whole, so every occurrence of the
                    // credential value in that text is masked.
                    var headerText = string.IsNullOrEmpty(authorizationValue) ? httpWebRequest.Headers?.ToString() : httpWebRequest.Headers?.ToString().Replace(authorizationValue, "***");
                    if (!string.IsNullOrEmpty(dsAuthorizationValue))
                    {
                        headerText = headerText?.Replace(dsAuthorizationValue, "***");
                    }
                    logHttpRequestString = "[Accept] = " + httpWebRequest.Accept + " **" +
                                           "[Address] = " + httpWebRequest.Address + " **" +
                                           "[AllowAutoRedirect] = " + httpWebRequest.AllowAutoRedirect + " **" +
                                           "[AllowReadStreamBuffering] = " + httpWebRequest.AllowReadStreamBuffering + " **" +
                                           "[AllowWriteStreamBuffering] = " + httpWebRequest.AllowWriteStreamBuffering + " **" +
                                           "[AuthenticationLevel] = " + httpWebRequest.AuthenticationLevel + " **" +
                                           "[AutomaticDecompression] = " + httpWebRequest.AutomaticDecompression + " **" +
                                           "[CachePolicy] = " + httpWebRequest.CachePolicy + " **" +
                                           "[ClientCertificates] = " + httpWebRequest.ClientCertificates + " **" +
                                           "[Connection] = " + httpWebRequest.Connection + " **" +
                                           "[ConnectionGroupName] = " + httpWebRequest.ConnectionGroupName + " **" +
                                           "[ContentLength] = " + httpWebRequest.ContentLength + " **" +
                                           "[ContentType] = " + httpWebRequest.ContentType + " **" +
                                           "[ContinueDelegate] = " + httpWebRequest.ContinueDelegate + " **" +
                                           "[ContinueTimeout] = " + httpWebRequest.ContinueTimeout + " **" +
                                           "[CookieContainer] = " + httpWebRequest.CookieContainer + " **" +
                                           "[Credentials] = " + httpWebRequest.Credentials + " **" +
                                           "[Date] = " + httpWebRequest.Date + " **" +
                                           "[DefaultCachePolicy] = " + HttpWebRequest.DefaultCachePolicy + " **" +
                                           "[DefaultMaximumErrorResponseLength] = " + HttpWebRequest.DefaultMaximumErrorResponseLength + " **" +
                                           "[DefaultMaximumResponseHeadersLength] = " + HttpWebRequest.DefaultMaximumResponseHeadersLength + " **" +
                                           "[Expect] = " + httpWebRequest.Expect + " **" +
                                           "[HaveResponse] = " + httpWebRequest.HaveResponse + " **" +
                                           "[AppInfoHeaderDictionary] = " + headerText + " **" +
                                           "[Host] = " + httpWebRequest.Host + " **" +
                                           "[IfModifiedSince] = " + httpWebRequest.IfModifiedSince + " **" +
                                           "[ImpersonationLevel] = " + httpWebRequest.ImpersonationLevel + " **" +
                                           "[KeepAlive] = " + httpWebRequest.KeepAlive + " **" +
                                           "[MaximumAutomaticRedirections] = " + httpWebRequest.MaximumAutomaticRedirections + " **" +
                                           "[MaximumResponseHeadersLength] = " + httpWebRequest.MaximumResponseHeadersLength + " **" +
                                           "[MediaType] = " + httpWebRequest.MediaType + " **" +
                                           "[Method] = " + httpWebRequest.Method + " **" +
                                           "[Pipelined] = " + httpWebRequest.Pipelined + " **" +
                                           "[PreAuthenticate] = " + httpWebRequest.PreAuthenticate + " **" +
                                           "[ProtocolVersion] = " + httpWebRequest.ProtocolVersion + " **" +
                                           "[Proxy] = " + httpWebRequest.Proxy + " **" +
                                           "[ReadWriteTimeout] = " + httpWebRequest.ReadWriteTimeout + " **" +
                                           "[Referer] = " + httpWebRequest.Referer + " **" +
                                           "[RequestUri] = " + httpWebRequest.RequestUri + " **" +
                                           "[SendChunked] = " + httpWebRequest.SendChunked + " **" +
                                           "[ServerCertificateValidationCallback] = " + httpWebRequest.ServerCertificateValidationCallback + " **" +
                                           "[ServicePoint] = " + httpWebRequest.ServicePoint + " **" +
                                           "[SupportsCookieContainer] = " + httpWebRequest.SupportsCookieContainer + " **" +
                                           "[Timeout] = " + httpWebRequest.Timeout + " **" +
                                           "[TransferEncoding] = " + httpWebRequest.TransferEncoding + " **" +
                                           "[UnsafeAuthenticatedConnectionSharing] = " + httpWebRequest.UnsafeAuthenticatedConnectionSharing + " **" +
                                           "[UseDefaultCredentials] = " + httpWebRequest.UseDefaultCredentials + " **" +
                                           "[UserAgent] = " + httpWebRequest.UserAgent;
                }

                // Reads the response body to the end so it appears in the log entry. After this,
                // the stream has been consumed.
                Stream webResponseStream = webResponse?.GetResponseStream();
                if (webResponseStream != null)
                {
                    requestHeaderText = new StreamReader(webResponseStream, Encoding.UTF8).ReadToEnd();
                }

                if (httpWebRequest != null)
                {
                    // The proxy entry shows what the current Proxy property returns for the
                    // request address, or Not Available when that is null.
                    Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.LogError", "Proxy: " + (Proxy?.GetProxy(httpWebRequest.Address)?.AbsoluteUri ?? "Not Available") + System.Environment.NewLine + "HttpRequest: " + logHttpRequestString + System.Environment.NewLine + "HttpResponse: " + requestHeaderText, EventKind.Technical, LogLevel.Info, exception);
                }
                else
                {
                    Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.LogError", "Request is null", EventKind.Technical, LogLevel.Info, exception);
                }
            }
            catch (Exception ex)
            {
                // Any failure while logging is logged with the original exception attached and
                // rethrown as ICS0001 wrapping the logging failure. It replaces whatever exception
                // the caller was about to throw.
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.LogError", ex.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, ex);
            }
        }

        /// <summary>
        /// Never returns normally. ThrowSpecificWebException may throw a specific exception; if it
        /// returns instead, a CommonServiceException for ICS0009 wraps the WebException. Null input
        /// gives ICS0123.
        /// </summary>
        private void HandleWebException(HttpWebRequest httpWebRequest, WebException webException)
        {
            if (httpWebRequest != null && webException != null)
            {
                this.ThrowSpecificWebException(httpWebRequest, webException);
                Logger.Instance()?.Log(ICSEventId.ICS0009, "CipherCommunication.HandleWebException", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new CommonServiceException(ICSEventId.ICS0009.ToText() + "-Unknown error, see inner Web exception for details", webException);
            }

            Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.HandleWebException", "Input Invalid", EventKind.Technical, LogLevel.Error);
            throw new CommonServiceException(ICSEventId.ICS0123.ToText() + "CipherCommunication.HandleWebException");
        }

        /// <summary>
        /// Maps a WebException to a specific exception by checking, in this order: proxy
        /// authentication, not found, unavailable, internal server error, the server's error
        /// headers, then unauthorized. Status texts are matched as substrings of the message, so
        /// the order settles overlaps. For example, a message containing both 404 and 503 becomes a
        /// ServiceNotFoundException. If nothing matches, the method returns without throwing.
        /// </summary>
        private void ThrowSpecificWebException(HttpWebRequest httpWebRequest, WebException webException)
        {
            string uri = httpWebRequest.Address.AbsoluteUri;
            // Logs the request details and the response body before any mapping, so each mapped
            // exception has a full log entry. The response headers are still read further down.
            this.LogError(httpWebRequest, webException.Response, webException);

            if (webException.Status == WebExceptionStatus.ProtocolError && webException.Message.Contains("407"))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0008, "CipherCommunication.HandleWebException", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new ProxyException(ICSEventId.ICS0008.ToText() + "-Proxy exception, see inner exception for details", webException, Proxy?.GetProxy(new Uri(uri)).AbsoluteUri ?? string.Empty);
            }
            else if (webException.Message.Contains("404"))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0007, "CipherCommunication.HandleWebException", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new ServiceNotFoundException(ICSEventId.ICS0007.ToText() + "-Server not available", webException);
            }
            else if (webException.Message.Contains("503") || webException.Status == WebExceptionStatus.NameResolutionFailure || webException.Status == WebExceptionStatus.ConnectFailure)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0007, "CipherCommunication.HandleWebException", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new ServerUnavailableException(ICSEventId.ICS0007.ToText() + "-Server not available", webException);
            }
            else if (webException.Status == WebExceptionStatus.ProtocolError && webException.Message.Contains("500"))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0002, "CipherCommunication.HandleWebException", "Internal Server Error: " + webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new ServerException(ICSEventId.ICS0002.ToText() + " Internal Server Error.", webException);
            }
            else if (webException.Response != null)
            {
                var webResponse = webException.Response;
                var internalErrorCode = GetHeaderValue(webResponse.Headers, "meltaNexErrorCode");

                // If meltaNexErrorCode is missing, the internalErrorCode header is prefixed with
                // 0A_ILZ so both headers compare against the same codes; with neither header the
                // result is just the prefix and matches none.
                if (string.IsNullOrWhiteSpace(internalErrorCode))
                {
                    internalErrorCode = "0A_ILZ" + GetHeaderValue(webResponse.Headers, "internalErrorCode");
                }

                // Both 0A_ILZ5999 and 0A_ILZ5249 raise CipheringUncipheredRequestException, which
                // SendServerRequest answers by resending encrypted. For example, a response with
                // no meltaNexErrorCode and an internalErrorCode of 5249 becomes 0A_ILZ5249 here.
                if (internalErrorCode == "0A_ILZ5999")
                {
                    throw new CipheringUncipheredRequestException(internalErrorCode + " Method not allowed.", webException);
                }
                if (internalErrorCode == "0A_ILZ5249")
                {
                    throw new CipheringUncipheredRequestException(internalErrorCode + " Bad Request.", webException);
                }
                if (internalErrorCode == "0A_ILZ5066")
                {
                    // A third recognized code maps to a CloningException. Any other code falls
                    // through to the unauthorized check.
                    throw new CloningException(internalErrorCode + " Cloning issue.", webException);
                }
            }

            // Checked last, so a 401 response whose headers carry one of the codes above raises
            // that code's exception instead.
            if (IsUnauthorized(webException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0005, "CipherCommunication.HandleWebException", webException.Message, EventKind.Technical, LogLevel.Error, webException);
                throw new AuthorizationException(ICSEventId.ICS0005.ToText() + "-Authorization failed", webException);
            }
        }

        private static Boolean IsUnauthorized(WebException webException)
        {
            // True only for a protocol error whose response has status 401. The response is cast
            // to HttpWebResponse to read the status code.
            return webException != null && webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null && ((HttpWebResponse)webException.Response).StatusCode == HttpStatusCode.Unauthorized;
        }
        #endregion

        #region Ciphering related private methods

        /// <summary>
        /// The AES key derived from the password. It encrypts request data, decrypts replies, and
        /// is replaced each time CreateAndSetNewAesKey runs.
        /// </summary>
        private byte[] AesKey { get; set; }

        /// <summary>
        /// The AES key encrypted with the server's dynamic public key. It is sent inside every
        /// request DTO.
        /// </summary>
        private byte[] AesKeyEncrypted { get; set; }

        /// <summary>
        /// The server key, set only after its signature hash has been checked against the local
        /// certificate. It stays null until the first encrypted request.
        /// </summary>
        private DynamicPublicKey DynamicPublicKey { get; set; }
        /// <summary>
        /// Backing field for Proxy. A null value means the system proxy is used.
        /// </summary>
        private IWebProxy iWebProxy;

        /// <summary>
        /// Makes sure the key material fits this call. With no public key yet, it fetches one,
        /// which also builds the AES key. With a key already held, it builds a new AES key only
        /// when IsEqual reports that the password differs from the stored seed. The environment is
        /// used only for the first fetch, so a later call for another environment keeps the key
        /// already held.
        /// </summary>
        private void CheckAndUpdateKeys(string userName, SecureString password, Models.Environment environment)
        {
            CheckCredentials(userName, password, "CipherCommunication.CheckAndUpdateKeys");
            try
            {
                if (this.DynamicPublicKey == null)
                {
                    this.GetDynamicPublicKeyFromServer(userName, password, environment);
                }
                else if (!this.SeedForAesKeyGeneration.IsEqual(password))
                {
                    this.CreateAndSetNewAesKey(password);
                }
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.CheckAndUpdateKeys", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }
        }

        /// <summary>
        /// Fetches the public key with a plain, unencrypted request to the GetDynamicPublicKey
        /// service of the environment, using the same authorization and app info headers. The
        /// deserialized DTO is then handed to the verification step. SendCipherHttpWebRequest also
        /// calls this before each retry to refresh the key.
        /// </summary>
        private void GetDynamicPublicKeyFromServer(string userName, SecureString password, Models.Environment environment)
        {
            CheckCredentials(userName, password, "CipherCommunication.GetDynamicPublicKeyFromServer");
            try
            {
                var webService = WebService.GetWebService(WebServiceCall.GetDynamicPublicKey, environment);
                var headerDictionary = CipherCommunication.CreateAuthorizationHeaders(userName, password, webService.IsDealerspeed);
                headerDictionary = SystemInformation.CreateAdditionalAppInfoHeaders(headerDictionary);
                var dynamicPublicKey = new DynamicPublicKey(SerializationJSON.DeserializeJSON<DynamicPublicKeyDTO>(this.SendHttpWebRequest(webService, headerDictionary, "application/json")));
                this.CheckAndSetNewDynamicPublicKeyAndAesKey(dynamicPublicKey, password);
            }
            catch (Exception exception) when (!(exception is BaseException))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "CipherCommunication.GetDynamicPublicKeyFromServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
                throw new CommonServiceException(ICSEventId.ICS0001, exception);
            }
        }

        /// <summary>
        /// Checks the server's public key before storing it. A key that fails the signature check
        /// is not kept, and the previous public key and AES key stay in place.
        /// </summary>
        private void CheckAndSetNewDynamicPublicKeyAndAesKey(DynamicPublicKey dynamicPublicKey, SecureString password)
        {
            if (dynamicPublicKey == null || password == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, "CipherCommunication.CheckAndSetNewDynamicPublicKeyAndAesKey", "Input invalid", EventKind.Technical, LogLevel.Error);
                throw new CommonServiceException(ICSEventId.ICS0123.ToText() + " CipherCommunication.CheckAndSetNewDynamicPublicKeyAndAesKey");
            }
            var certificateHelper = new CertificateHelper();
            var registryAccess = new RegistryAccess();

            // Looks for the certificate file in the install location read from the 32-bit registry
            // view first. If the file is missing there, it uses the path from the 64-bit view,
            // even when that file does not exist either.
            var filepath = Path.Combine(registryAccess.GetISPIAdminClientInstallLocation(Logger.Instance(), Microsoft.Win32.RegistryView.Registry32), "iLAC.cer");
            if (!File.Exists(filepath))
            {
                filepath = Path.Combine(registryAccess.GetISPIAdminClientInstallLocation(Logger.Instance(), Microsoft.Win32.RegistryView.Registry64), "iLAC.cer");
            }
            var rsa = certificateHelper.GetPublicCertificate(filepath, "iLAC.cer");
            // The certificate's public key is cast to RSACryptoServiceProvider.
            // VerifySignatureHash then checks the dynamic key's SignatureHash over its PublicKey
            // with that provider.
            if (!EncryptionHelper.VerifySignatureHash(dynamicPublicKey.PublicKey, dynamicPublicKey.SignatureHash, (System.Security.Cryptography.RSACryptoServiceProvider)rsa.PublicKey.Key))
            {
                Logger.Instance()?.Log(ICSEventId.ICS0015, "CipherCommunication.CheckAndSetNewDynamicPublicKeyAndAesKey", "Verify dynamic Public Key Signature failed.", EventKind.Technical, LogLevel.Error);
                throw new CipheringException("Verify dynamic Public Key Signature failed.");
            }
            // Stored before the AES key is built, because CreateAndSetNewAesKey encrypts with
            // this.DynamicPublicKey.
            this.DynamicPublicKey = dynamicPublicKey;
            this.CreateAndSetNewAesKey(password);
        }

        /// <summary>
        /// Keeps a reference to the password as the seed, derives the AES key from its plain text,
        /// and encrypts that key with the current dynamic public key. DynamicPublicKey must already
        /// be set when this runs.
        /// </summary>
        private void CreateAndSetNewAesKey(SecureString password)
        {
            this.SeedForAesKeyGeneration = password;
            this.AesKey = EncryptionHelper.CreateNewAesKey(this.SeedForAesKeyGeneration.ConvertToUnsecureString());
            this.AesKeyEncrypted = EncryptionHelper.EncryptRSA(this.AesKey, this.DynamicPublicKey.PublicKey);
            Logger.Instance()?.Log(ICSEventId.ICSNone, "CipherCommunication.CreateAndSetNewAesKey", "New Aes-Key set.", EventKind.Technical, LogLevel.Info);
        }

        /// <summary>
        /// The DTO always carries the encrypted AES key and the public key's signature hash. When
        /// data is present, it is serialized to JSON, encoded as UTF-8 and AES-encrypted; null data
        /// leaves the payload null.
        /// </summary>
        private CipherCommunicationRequestDTO CreateCipherCommunicationRequest(Object dataToSend)
        {
            if (dataToSend == null)
            {
                return new CipherCommunicationRequestDTO(this.AesKeyEncrypted, this.DynamicPublicKey.SignatureHash, null);
            }

            var serializedObjectAsBase64String = SerializationJSON.SerializeJSON(dataToSend);
            var encryptedData = EncryptionHelper.EncryptAes(Encoding.UTF8.GetBytes(serializedObjectAsBase64String), this.AesKey);
            return new CipherCommunicationRequestDTO(this.AesKeyEncrypted, this.DynamicPublicKey.SignatureHash, encryptedData);
        }

        /// <summary>
        /// Decrypts the whole response body with AesKey and returns the text. A null response or
        /// null stream gives null, and the stream is disposed on every path. A decryption failure
        /// is logged under ICS0015 and rethrown to the caller.
        /// </summary>
        private String DecryptCipherResponse(HttpWebResponse httpWebResponse)
        {
            if (httpWebResponse == null)
            {
                return null;
            }

            using (Stream responseStream = httpWebResponse.GetResponseStream())
            {
                if (responseStream != null)
                {
                    try
                    {
                        return EncryptionHelper.DecryptAes(responseStream, this.AesKey);
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0015, "CipherCommunication.DecryptCipherResponse", "Decrypt Payload of Http-Response failed: " + ex.Message, EventKind.Technical, LogLevel.Error, ex);
                        throw;
                    }
                }

                return null;
            }
        }

        #endregion
    }
}

/*
 * Resolves typed web service content from a memory cache, a file cache and the web service,
 * choosing among them by how recently each was updated. GetCacheableContent derives an expiry
 * cutoff from the client configuration and retries up to maxTries times, handing GetContent a
 * delegate for the web call. GetContent orders the sources by timestamp, reads caches fresher than
 * the cutoff synchronously on the calling thread, and runs the web call as a task. The web call
 * goes through GetContentFromPrimarySource, which uses a named mutex so concurrent callers for the
 * same service and parameters normally wait instead of repeating the call. MakeWebRequest then
 * validates the result and writes it back into the caches. DeleteCachedContent wipes cached files
 * and configuration, and IsSupported checks a service against the server's list of supported
 * services, which is itself fetched through the same cache path.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using IXVIVAN.meltaNex.CommonServices.Models.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    /// <summary>
    /// Helper which manages memory and file cache and webservice content
    /// </summary>
    internal class CacheableContentManager
    {
        #region Fields
        readonly OutletConfigurationManager outletConfigurationManager;
        readonly ClientConfigurationManager clientConfigurationManager;
        readonly WebServiceManager webServiceManager;
        /// <summary>
        /// Both cache managers are created by the constructor rather than injected; the file cache
        /// manager shares the injected fileIO and client configuration manager.
        /// </summary>
        readonly FileCacheManager fileCacheManager;
        readonly MemoryCacheManager memoryCacheManager;
        private readonly IFileIO fileIO;
        /// <summary>
        /// Number of attempts GetCacheableContent makes. It is read from the CCMMaxRetryWeb app
        /// setting and raised to at least 2, so the first try always includes the web call and the
        /// last try reads only the caches, unless forceUpdate is set.
        /// </summary>
        private int maxTries;

        /// <summary>
        /// Prefixes the caller's member name with the class name, and does nothing when no logger
        /// instance is available.
        /// </summary>
        private void Log(ICSEventId eventId, string message, EventKind eventKind, LogLevel logLevel, Exception exception = null, [CallerMemberName] string callerName = "<unknown>")
        {
            Logger currentLogger = logger;
            if (currentLogger == null)
            {
                return;
            }
            currentLogger.Log(eventId, "CacheableContentManager." + callerName, message, eventKind, logLevel, exception);
        }

        private readonly Logger logger = Logger.Instance();

        /// <summary>
        /// Dictionary to map web service name + parameters to internal counter
        /// </summary>
        private Dictionary<string, int> mutexCounters = new Dictionary<string, int>();

        /// <summary>
        /// Guards mutexCounters. IncrementMutexCounter holds this lock while calling GetMutexName,
        /// which takes it again; Monitor locks are reentrant, so this nested call does not
        /// deadlock.
        /// </summary>
        private object mutexLock = new object();
        #endregion
        #region Properties
        #endregion
        #region Constructor

        public CacheableContentManager(OutletConfigurationManager outletConfigurationManager, ClientConfigurationManager clientConfigurationManager, WebServiceManager webServiceManager, IFileIO fileIO)
        {
            this.outletConfigurationManager = outletConfigurationManager;
            this.clientConfigurationManager = clientConfigurationManager;
            this.webServiceManager = webServiceManager;
            this.fileIO = fileIO;
            memoryCacheManager = new MemoryCacheManager();
            fileCacheManager = new FileCacheManager(this.clientConfigurationManager, this.fileIO);

            // If the setting is missing or not an integer, TryParse leaves maxTries at 0, which
            // the clamp below raises to 2. For example, "5" gives five tries and "1" gives two.
            int.TryParse(ConfigurationManager.AppSettings["CCMMaxRetryWeb"], out maxTries);

            if (maxTries < 2)
            {
                maxTries = 2;
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Gets content from the newest of the given sources. Caches are read synchronously, the primary source runs as a task.
        /// </summary>
        private static T GetContent<T>(PrimaryContentSource<T> primarySource, DateTime expiredOlderThan, bool forceUpdate, out Exception exception, params IContentCache<T>[] caches) where T : class
        {
            List<ContentCollector<T>> collectors = new List<ContentCollector<T>>();
            PrimarySourceCollector<T> primaryCollector = null;
            // Null entries in caches are ignored everywhere below, both as sources and as write
            // targets.
            IEnumerable<IContentCache<T>> validCaches = caches.Where(cache => cache != null);
            exception = null;

            if (primarySource != null)
            {
                // The primary collector writes its result into every valid cache. It takes
                // expiredOlderThan as its timestamp, so it sorts between the caches newer than the
                // cutoff and the older ones.
                primaryCollector = new PrimarySourceCollector<T>(primarySource, expiredOlderThan, validCaches);
                collectors.Add(primaryCollector);
            }

            if (!forceUpdate)
            {
                // Each cache collector gets the caches listed before it as write targets. With
                // (memory, file), a file-cache hit is copied into the memory cache, while a
                // memory-cache hit updates nothing. With forceUpdate, no cache is read at all.
                collectors = collectors.Concat<ContentCollector<T>>(validCaches.Select(cache =>
                    new CacheContentCollector<T>(cache, validCaches.TakeWhile(otherCache => otherCache != cache)))).ToList();
            }

            // Sorted newest first. OrderByDescending is stable, so a cache stamped exactly at the
            // cutoff still sorts after the primary collector, which was added first. Example with
            // a 24 h expiry: memory written 2 h ago and file written 30 h ago give the order
            // memory, primary, file.
            IOrderedEnumerable<ContentCollector<T>> orderedCollectors = collectors.OrderByDescending(collector => collector.UtcLastUpdate);

            try
            {
                Task<T> primaryTask = null;
                foreach (ContentCollector<T> collector in orderedCollectors)
                {
                    // GetContent returns an unstarted task, which lets this loop choose between
                    // starting it in the background and running it inline.
                    Task<T> task = collector.GetContent();
                    // Once the web call has started, any later and older cache is skipped. In the
                    // example above, the file cache is never read, even if the web call then
                    // fails.
                    if (collector is PrimarySourceCollector<T>)
                    {
                        primaryTask = task;
                        primaryTask.Start();
                    }
                    else if (primaryTask == null)
                    {
                        // Caches fresher than the cutoff are read inline, and the first non-null
                        // result is returned without any web call.
                        task.RunSynchronously();
                        if (task.Result != null)
                        {
                            return task.Result;
                        }
                    }
                }

                // The web call gets up to WebserviceResultTimeout to finish. On timeout or a null
                // result, the method falls through and returns null, reporting the exception the
                // collector recorded, if any.
                if (primaryTask != null && primaryTask.Wait(ConstantValues.Constants.WebserviceResultTimeout) && primaryTask.IsCompleted && primaryTask.Result != null)
                {
                    return primaryTask.Result;
                }

                exception = primaryCollector?.Exception;
            }
            catch (AggregateException ex) when (!(ex.InnerException is TaskCanceledException))
            {
                // Wait and Result wrap a task failure in an AggregateException, so the inner
                // exception is rethrown and callers see the original type. An inner
                // TaskCanceledException fails the filter, and the AggregateException itself
                // propagates.
                throw ex.InnerException;
            }

            return default(T);
        }

        /// <summary>
        /// Get serialized content with try request<see cref="T"/> from web service or from cache.
        /// </summary>
        /// <typeparam name="T">Type of content.</typeparam>
        /// <param name="webServiceCall">WebServiceCall.</param>
        /// <param name="forceUpdate">Force get response from web service.</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="param">Extral params for web service.</param>
        /// <returns>Serialized response is returned.</returns>
        /// <exception cref="CommonServiceException">Thrown if Content could not be loaded. Possibly an internal error occurred.</exception>
        public T GetCacheableContent<T>(WebServiceCall webServiceCall, bool forceUpdate = false, string username = null, SecureString password = null, params string[] param) where T : class
        {
            T content = default(T);
            int triesTodo = maxTries;
            Exception exception = null;

            while (triesTodo > 0)
            {
                // On the last try no primary source is built unless forceUpdate is set. That final
                // pass reads only the caches, which another holder of the mutex may have filled
                // meanwhile.
                bool isLastTry = (triesTodo <= 1);

                // The configuration is re-synced on every try. When none is available, null is
                // returned here instead of throwing.
                ClientConfiguration configuration = this.clientConfigurationManager.SyncClientConfiguration();

                if (configuration == null)
                {
                    return default(T);
                }
                int setting = configuration.InvalidateDataTimespan;
                this.logger.Log(ICSEventId.ICSNone, "CachableContentManager.GetCacheableContent", String.Format("Cache expiry time: {0} h", setting), EventKind.Functional, LogLevel.Info);

                // A non-positive InvalidateDataTimespan turns on forceUpdate, which skips all
                // cache reads and makes the loop stop after this try.
                if (setting <= 0)
                {
                    forceUpdate = true;
                    setting = 0;
                }

                TimeSpan span = TimeSpan.FromHours(setting);
                // Freshness cutoff: with a setting of 24 and the current time 12:00 UTC, dt is
                // 12:00 UTC the day before, and only caches stamped later than that are read
                // before the web call.
                DateTime dt = DateTime.UtcNow - span;

                WebService webService = WebService.GetWebService(webServiceCall, configuration.SelectedEnvironment, configuration.IsUseCiphering, param);
                CacheSetting cacheSetting = CacheSettings.GetCacheSetting(webServiceCall, param);

                PrimaryContentSource<T> primarySource = null;

                if (!isLastTry || forceUpdate)
                {
                    // The lambda captures this try's webService, forceUpdate and credentials;
                    // GetContent supplies the caches to update and the timestamp.
                    primarySource = (IEnumerable<IContentCache<T>> cachesToUpdate, DateTime utcTimeStamp, out Exception error) =>
                        GetContentFromPrimarySource(webService, forceUpdate, cachesToUpdate, utcTimeStamp, out error, username, password);
                }

                IContentCache<T> memoryCache = memoryCacheManager.GetMemoryCache<T>(webService);
                IContentCache<T> fileCache = fileCacheManager.GetFileCache<T>(cacheSetting, webService);

                try
                {
                    Exception ex = null;
                    // An exception reported through the out parameter is kept across tries, and a
                    // later try without one does not clear it, so the final throw can use it.
                    content = GetContent(primarySource, dt, forceUpdate, out ex, memoryCache, fileCache);
                    if (ex != null)
                    {
                        exception = ex;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions thrown out of GetContent end the loop only on the last try or
                    // with forceUpdate; otherwise the loop moves on to the next try.
                    if (isLastTry || forceUpdate)
                        throw e;
                }

                // With forceUpdate there is exactly one try, even when content is null.
                if (content != null || forceUpdate)
                {
                    break;
                }
                triesTodo--;
            }

            // A null result throws the last recorded exception, or a generic
            // CommonServiceException when none was recorded, so no null is returned from this
            // line.
            return content ?? throw (exception ?? new CommonServiceException("Content could not be loaded. Possibly an internal error occured."));
        }

        /// <summary>
        /// Gets a unique string across multiple instances to identify the endpoint based web service name and additional parameters.
        /// </summary>
        /// <param name="webService"></param>
        /// <returns></returns>
        private string GetMutexName(WebService webService)
        {
            string result;
            lock (mutexLock)
            {
                int counter = 0;
                // The key is the service name plus all parameters, and the Mutex constructor
                // treats the result as a system-wide name. Once IncrementMutexCounter has recorded
                // failures for a key, a suffix moves callers to a new mutex: key K with counter 2
                // gives K_MTX2.
                string name = webService.Name.ToString() + webService.AllParameters;
                if (mutexCounters.TryGetValue(name, out counter))
                {
                    name += string.Format("_MTX{0}", counter);
                }
                result = name;
            }
            return result;
        }

        /// <summary>
        /// Increments the counter for the additional named mutex.
        /// </summary>
        /// <param name="webService"></param>
        /// <param name="mutexName"></param>
        private void IncrementMutexCounter(WebService webService, string mutexName)
        {
            lock (mutexLock)
            {
                // The counter is only bumped when the failing name is still the current one.
                // Several callers failing on the same mutex therefore advance the key once, not
                // once each. The first failure stores 1, and later ones add 1.
                if (GetMutexName(webService) == mutexName)
                {
                    string key = webService.Name.ToString() + webService.AllParameters;
                    int counter;
                    if (mutexCounters.TryGetValue(key, out counter))
                    {
                        mutexCounters[key] = counter + 1;
                        return;
                    }
                    mutexCounters.Add(key, 1);
                }
            }
        }

        /// <summary>
        /// Calls the service, validates content that implements IValidatableWebcontent, and writes
        /// valid non-null content into cachesToUpdate stamped with utcTimeStamp. The listed
        /// exception types are logged and reported through exception with a null result; any other
        /// exception propagates.
        /// </summary>
        private T MakeWebRequest<T>(WebService webService, IEnumerable<IContentCache<T>> cachesToUpdate, DateTime utcTimeStamp, out Exception exception, string username, SecureString password) where T : class
        {
            exception = null;
            try
            {
                T content = this.GetServerContent<T>(webService, username, password);
                bool isValid = true;
                if (content != null && content is IValidatableWebcontent)
                {
                    // Validate may set exception. Invalid content is neither cached nor returned.
                    isValid = (content as IValidatableWebcontent).Validate(out exception);
                }
                T result;
                if (isValid && content != null && cachesToUpdate != null)
                {
                    foreach (IContentCache<T> cache in cachesToUpdate)
                    {
                        // A DeviceConfigException while writing one cache is logged, and the
                        // remaining caches are still written.
                        try
                        {
                            cache.WriteContent(content, utcTimeStamp);
                        }
                        catch (DeviceConfigException ex)
                        {
                            Logger.Instance().Log(ICSEventId.ICS0117, "ContentCollector.GetContent", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                        }
                    }
                }
                if (isValid)
                {
                    result = content;
                }
                else
                {
                    result = default(T);
                }
                return result;
            }
            catch (AuthorizationException authorizationException)
            {
                this.Log(ICSEventId.ICS0005, "Authorization failed: " + authorizationException.Message, EventKind.Technical, LogLevel.Warning, authorizationException, "MakeWebRequest");
                // A failed authorization calls DeleteCachedContent(false), which only wipes the
                // cache when the device is registered and no longer in trusted operation.
                this.DeleteCachedContent(false);
                exception = authorizationException;
            }
            catch (BaseException baseException)
            {
                CommonServiceHelper.LogBaseException(baseException, "CacheableContentManager.GetCacheableContent", EventKind.Technical, LogLevel.Error);
                exception = baseException;
            }
            catch (SerializationException serializationException)
            {
                this.Log(ICSEventId.ICS0144, "Reason: " + serializationException.Message, EventKind.Technical, LogLevel.Error, serializationException, "MakeWebRequest");
                exception = serializationException;
            }
            catch (ArgumentNullException argumentNullException)
            {
                this.Log(ICSEventId.ICS0123, "Reason: " + argumentNullException.Message, EventKind.Technical, LogLevel.Error, argumentNullException, "MakeWebRequest");
                // Unlike the other cases, an ArgumentNullException is reported wrapped in a
                // CommonServiceException.
                exception = new CommonServiceException(ICSEventId.ICS0009, argumentNullException);
            }
            catch (CryptographicException cryptographicException)
            {
                this.Log(ICSEventId.ICS0010, "Reason: " + cryptographicException.Message, EventKind.Technical, LogLevel.Error, cryptographicException, "MakeWebRequest");
                exception = cryptographicException;
            }
            return default(T);
        }

        /// <summary>
        /// Serializes web calls for the same service and parameters through a named mutex. The
        /// caller that gets the mutex makes the request. A caller that cannot get it at once waits
        /// up to WebserviceCallTimeout for the holder, then returns null, so its next try in
        /// GetCacheableContent reads what the holder cached. With forceUpdate the caller does not
        /// wait and makes its own request; mutex errors fall through to that same check.
        /// </summary>
        private T GetContentFromPrimarySource<T>(WebService webService, bool forceUpdate, IEnumerable<IContentCache<T>> cachesToUpdate, DateTime utcTimeStamp, out Exception exception, string username = null, SecureString password = null) where T : class
        {
            Mutex mutex = null;
            exception = null;
            string mutexName = this.GetMutexName(webService);
            try
            {
                mutex = new Mutex(false, mutexName);
                // WaitOne(0) tries to acquire the mutex without blocking.
                if (mutex.WaitOne(0))
                {
                    try
                    {
                        return this.MakeWebRequest<T>(webService, cachesToUpdate, utcTimeStamp, out exception, username, password);
                    }
                    finally
                    {
                        // Released in finally, so a failing request does not leave the mutex held
                        // against other callers.
                        mutex.ReleaseMutex();
                    }
                }
                if (!forceUpdate && mutex.WaitOne(ConstantValues.Constants.WebserviceCallTimeout))
                {
                    // The mutex is taken here only to learn that the other caller has finished. It
                    // is released at once and no request is made.
                    mutex.ReleaseMutex();
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is WaitHandleCannotBeOpenedException || ex is InvalidOperationException || ex is AbandonedMutexException || ex is ObjectDisposedException)
            {
                // Moves this key to a new mutex name, so later calls do not keep using a mutex
                // that could not be opened or waited on.
                this.IncrementMutexCounter(webService, mutexName);
                this.Log(ICSEventId.ICS0001, "Failed to check for concurrent web calls. Error while requesting mutex. Exception: " + ex.Message, EventKind.Technical, LogLevel.Warning, ex, "GetContentFromPrimarySource");
            }
            catch (IOException ioException)
            {
                this.IncrementMutexCounter(webService, mutexName);
                this.Log(ICSEventId.ICS0117, "Failed to check for concurrent web calls. Error while requesting mutex. Exception: " + ioException.Message, EventKind.Technical, LogLevel.Warning, ioException, "GetContentFromPrimarySource");
            }
            catch (ArgumentException argumentException)
            {
                // An ArgumentException is only logged; the mutex name stays as it is.
                this.Log(ICSEventId.ICS0123, "Failed to check for concurrent web calls. Exception: " + argumentException.Message, EventKind.Technical, LogLevel.Warning, argumentException, "GetContentFromPrimarySource");
            }
            finally
            {
                if (mutex != null)
                {
                    // Dispose closes this handle only; other handles to the same named mutex stay
                    // valid.
                    mutex.Dispose();
                }
            }
            if (forceUpdate)
            {
                return this.MakeWebRequest<T>(webService, cachesToUpdate, utcTimeStamp, out exception, username, password);
            }
            return default(T);
        }

        /// <summary>
        /// Fetches the raw JSON string for webService and deserializes it to T. Credentials are
        /// passed only when a username is given; otherwise the overload without credentials is
        /// used.
        /// </summary>
        private T GetServerContent<T>(WebService webService, string username = null, SecureString password = null) where T : class
        {
            this.webServiceManager.UpdateCallToTestSyncPw();
            string serializedJSON;
            if (string.IsNullOrEmpty(username))
            {
                serializedJSON = this.webServiceManager.GetServerResponse<string>(webService);
            }
            else
            {
                serializedJSON = this.webServiceManager.GetServerResponse<string>(webService, username, password);
            }
            return SerializationJSON.DeserializeJSON<T>(serializedJSON);
        }

        #region ICacheableContentManger

        /// <summary>
        /// Deletes the cached content.
        /// </summary>
        internal void DeleteCachedContent(bool forceDelete = false)
        {
            clientConfigurationManager.SyncClientConfiguration();
            if (!forceDelete)
            {
                // Without forceDelete, nothing is deleted for an unregistered device, or while
                // TrustedOperation holds for the configuration and the last online time.
                if (!clientConfigurationManager.IsThisDeviceRegistered() ||
                    CommonServiceHelper.TrustedOperation(clientConfigurationManager.ClientConfiguration, clientConfigurationManager.GetLastTimeOnline()))
                {
                    return;
                }
            }

            // Delete content
            string message = "Offline Days reached: " + (clientConfigurationManager.ClientConfiguration.Outlet?.MaxOfflineDays ?? 14) + " LastTimeOnline: "
                             + clientConfigurationManager.GetLastTimeOnline() + " CurrentTime: " + DateTime.Now + System.Environment.NewLine + "StackTrace: " + System.Environment.StackTrace;
            // The MaxOfflineDays value of 14 is used when no outlet is set, and it only affects
            // this message.
            this.Log(ICSEventId.ICS0046, message, EventKind.Technical, LogLevel.Warning, null, "DeleteCachedContent");
            CommonServiceHelper.EventLog(message, EventLogEntryType.Warning);
            // Files are removed first. Then the in-memory configuration is cleared and rebuilt,
            // and the outlet configuration is synced last.
            fileIO.DeleteBaseFilePathDirectoryContent();
            clientConfigurationManager.ClientConfiguration = null;
            clientConfigurationManager.CreateClientConfiguration();
            outletConfigurationManager.SyncOutleConfiguration();
        }

        /// <summary>
        /// Checks whether the web service is supported.  
        /// Web services are considered supported,
        /// - if they are not stubbed away
        /// - if the list of server-returned supported webservices cannot be determined
        /// - if the requested webservice is returned as supported by the server
        /// </summary>
        /// <param name="webServiceCall">WebService to be checked for, e.g DeviceOrderV01</param>
        /// <returns>whether the requested webservice.</returns>
        public bool IsSupported(WebServiceCall webServiceCall)
        {
            // check for webservice stubbing
            if (this.clientConfigurationManager.ClientConfiguration != null && WebServiceStubHelper.StubWebService(webServiceCall, this.clientConfigurationManager.ClientConfiguration.SelectedEnvironment, this.clientConfigurationManager.ClientConfiguration.DistributionPartnerNumber, this.clientConfigurationManager.ClientConfiguration.OutletNr))
            {
                this.Log(ICSEventId.ICSNone, string.Format("CacheableContentManager.IsSupported(): Web service {0} is supported, because stubbing is activated for this web serivce.", webServiceCall), EventKind.Functional, LogLevel.Info, null, "IsSupported");
                return true;
            }
            // try to get supported web services info from server
            List<ServiceInfo> supportedWebServices;
            try
            {
                // The supported-services list goes through the same cache and retry path as other
                // content, so it may come from the memory or file cache rather than the server.
                supportedWebServices = this.GetCacheableContent<List<ServiceInfo>>(WebServiceCall.SupportedDeviceServicesV01, false, null, null, new string[0]);
            }
            catch (Exception exception) when (exception is BaseException || exception is SerializationException || exception is CryptographicException)
            {
                this.Log(ICSEventId.ICSNone, string.Format("CacheableContentManager.IsSupported(): Web service {0} will be handled as supported, because of exception while getting supported web services.", webServiceCall), EventKind.Functional, LogLevel.Warning, exception, "IsSupported");
                return true;
            }
            // if we did not get back server info just assume the web service is supported
            if (supportedWebServices == null)
            {
                this.Log(ICSEventId.ICSNone, string.Format("CacheableContentManager.IsSupported(): Web service {0} will be handled as supported, because list of supported web services could not be fetched.", webServiceCall), EventKind.Functional, LogLevel.Warning, null, "IsSupported");
                return true;
            }
            ClientConfiguration clientConfiguration = this.clientConfigurationManager.ClientConfiguration;
            WebService webService = WebService.GetWebService(webServiceCall, clientConfiguration.SelectedEnvironment, clientConfiguration.IsUseCiphering, new string[0]);
            // try to find web service in supported web services info
            bool supported = supportedWebServices.FirstOrDefault((ServiceInfo service) => service.Versions != null && service.Versions.FirstOrDefault((version) => MatchesServiceVersion(webService, version)) != null) != null;
            this.Log(ICSEventId.ICSNone, string.Format("CacheableContentManager.IsSupported(): Web service {0} is supported: {1}", webServiceCall, supported), EventKind.Functional, LogLevel.Info, null, "IsSupported");
            return supported;
        }

        private static bool MatchesServiceVersion(WebService webService, ServiceVersionInfo serviceVersionInfo)
        {
            // Paths compare ordinally after a trailing slash is added where missing, so "a/b" and
            // "a/b/" match. The method type's string form is compared with HttpMethod ignoring
            // case.
            return string.Equals(EnsureTrailingSlash(webService.WebServiceSubjectAddress), EnsureTrailingSlash(serviceVersionInfo.Path), StringComparison.Ordinal) && string.Equals(webService.WebServiceMethodType.ToString(), serviceVersionInfo.HttpMethod, StringComparison.OrdinalIgnoreCase);
        }

        private static string EnsureTrailingSlash(string address)
        {
            if (!address.EndsWith("/", StringComparison.Ordinal))
            {
                return address + "/";
            }
            return address;
        }
        #endregion

        #endregion

        /// <summary>
        /// Signature of the web fetch passed into GetContent. It receives the caches to write into
        /// and the timestamp to stamp them with, and it reports failures through exception.
        /// </summary>
        private delegate T PrimaryContentSource<T>(IEnumerable<IContentCache<T>> cachesToUpdate, DateTime utcTimeStamp, out Exception exception);

        /// <summary>
        /// One content source in GetContent. UtcLastUpdate decides the order in which sources are
        /// tried, and cachesToUpdate are the caches that a successful read is copied into.
        /// </summary>
        private abstract class ContentCollector<T> where T : class
        {
            private readonly IEnumerable<IContentCache<T>> cachesToUpdate;

            public abstract DateTime UtcLastUpdate { get; }

            protected ContentCollector(IEnumerable<IContentCache<T>> cachesToUpdate)
            {
                this.cachesToUpdate = cachesToUpdate;
            }

            public Task<T> GetContent()
            {
                // The task is created unstarted. The caller must Start it or run it synchronously;
                // otherwise waiting on it blocks.
                return new Task<T>(new Func<T>(LoadContent));
            }

            protected abstract T GetContentProtected(IEnumerable<IContentCache<T>> cachesToUpdate, out DateTime utcTimeStamp);

            private T LoadContent()
            {
                Logger.Instance().Log(ICSEventId.ICSNone, "ContentCollector.GetContent", "Getting content from source", EventKind.Technical, LogLevel.Debug);
                DateTime utcTimeStamp;
                // The timestamp is dropped here, because each subclass already uses it internally
                // for its cache writes.
                return this.GetContentProtected(this.cachesToUpdate, out utcTimeStamp);
            }
        }

        private class CacheContentCollector<T> : ContentCollector<T> where T : class
        {
            private readonly IContentCache<T> cache;

            public CacheContentCollector(IContentCache<T> cache, IEnumerable<IContentCache<T>> cachesToUpdate) : base(cachesToUpdate)
            {
                this.cache = cache;
            }

            public override DateTime UtcLastUpdate =>
                cache.UtcTimeStamp;

            protected override T GetContentProtected(IEnumerable<IContentCache<T>> cachesToUpdate, out DateTime utcTimeStamp)
            {
                // Copied content keeps the source cache's timestamp, so a cache filled this way
                // does not look newer than its data.
                utcTimeStamp = cache.UtcTimeStamp;
                T content = cache.ReadContent();
                if (content != null && cachesToUpdate != null)
                {
                    foreach (IContentCache<T> cacheToUpdate in cachesToUpdate)
                    {
                        try
                        {
                            cacheToUpdate.WriteContent(content, utcTimeStamp);
                        }
                        catch (DeviceConfigException ex)
                        {
                            Logger.Instance().Log(ICSEventId.ICS0117, "ContentCollector.GetContent", ex.Message, EventKind.Technical, LogLevel.Error, ex);
                        }
                    }
                }
                return content;
            }
        }

        private class PrimarySourceCollector<T> : ContentCollector<T> where T : class
        {
            private readonly PrimaryContentSource<T> source;

            public PrimarySourceCollector(PrimaryContentSource<T> source, DateTime expiredOlderThan, IEnumerable<IContentCache<T>> cachesToUpdate) : base(cachesToUpdate)
            {
                this.source = source;
                // Uses the expiry cutoff as its sort timestamp. This places the web call after
                // caches fresher than the cutoff and before staler ones.
                this.UtcLastUpdate = expiredOlderThan;
            }

            public override DateTime UtcLastUpdate { get; }

            /// <summary>
            /// Set by the background task; GetContent reads it only after waiting on that task.
            /// </summary>
            public Exception Exception { get; private set; }

            protected override T GetContentProtected(IEnumerable<IContentCache<T>> cachesToUpdate, out DateTime utcTimeStamp)
            {
                // Fresh web content is stamped with the current UTC time when it is written into
                // the caches.
                utcTimeStamp = DateTime.UtcNow;
                Exception exception;
                T result = source(cachesToUpdate, utcTimeStamp, out exception);
                Exception = exception;
                return result;
            }
        }
    }
}

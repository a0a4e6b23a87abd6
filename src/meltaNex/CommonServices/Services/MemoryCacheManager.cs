/*
 * Hands out one content cache per web service name and parameter set. Caches live in a two-level
 * dictionary, keyed first by the service's Name and then by its AllParameters string, and a
 * MemoryCache<T> is created lazily on the first request. GetMemoryCache checks its argument and
 * delegates to EnsureExistingCache. EnsureExistingCache does the lookup-or-create under an
 * exclusive lock, so two first requests cannot add the same key twice.
 */
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	/// <summary>
	/// Collects cache entries with their respective cache validity.
	/// </summary>
	internal class MemoryCacheManager
	{
		/// <summary>
		/// Static, so every manager instance shares this lock, although each instance has its own
		/// dictionary.
		/// </summary>
		private static readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private readonly Dictionary<WebServiceCall, Dictionary<string, IContentCache>> _dictionary =
            new Dictionary<WebServiceCall, Dictionary<string, IContentCache>>();
		
        /// <summary>
        /// Returns null instead of throwing in two cases: when creation failed with an
        /// ArgumentException, or when the entry under this key was created for a different T.
        /// </summary>
        public IContentCache<T> GetMemoryCache<T>(WebService webService)
        {
            if (webService == null)
                throw new ArgumentException("Invalid argument", nameof(webService));

            Logger.Instance().Log(ICSEventId.ICSNone, "MemoryCacheManager.GetMemoryCache<T>",
                $"Getting memory cache for {webService.Name} with parameters {webService.AllParameters}",
                EventKind.Technical, LogLevel.Info);
            // The 'as' cast yields null rather than throwing when the cache stored under this key
            // is a MemoryCache of another type.
            return EnsureExistingCache<T>(webService) as IContentCache<T>;
        }
		
        private IContentCache EnsureExistingCache<T>(WebService webService)
        {
            // A write lock is taken even for pure lookups, because the check and the add must
            // happen as one step.
            readerWriterLockSlim.EnterWriteLock();
            try
            {
                if (!_dictionary.ContainsKey(webService.Name))
                {
                    Logger.Instance()
                        ?.Log(ICSEventId.ICSNone, "MemoryCacheManager.EnsureExistingCache<T>",
                            $"Memory cache for {webService.Name} does not exist and will be created",
                            EventKind.Technical, LogLevel.Info);
                    // The new inner dictionary already contains this parameter set, so the check
                    // below finds it and adds nothing more.
                    _dictionary.Add(webService.Name,
                        new Dictionary<string, IContentCache> {{webService.AllParameters, new MemoryCache<T>()}});
                }

                // Covers a known service name that is being called with a parameter set not seen
                // before.
                if (!_dictionary[webService.Name].ContainsKey(webService.AllParameters))
                {
                    Logger.Instance()
                        ?.Log(ICSEventId.ICSNone, "MemoryCacheManager.EnsureExistingCache<T>",
                            $"Memory cache for {webService.Name} with parameters {webService.AllParameters} does not exist and will be created",
                            EventKind.Technical, LogLevel.Info);
                    _dictionary[webService.Name].Add(webService.AllParameters, new MemoryCache<T>());
                }

                return _dictionary[webService.Name][webService.AllParameters];
            }
            catch (ArgumentException argumentException)
            {
                Logger.Instance().Log(ICSEventId.ICS0123, "MemoryCacheManager.GetMemoryCache<T>",
                    argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }

            // Reached only after the catch above has logged an error.
            return null;
        }
    }
}

/*
 * Caches one web service's content in an encrypted file and tracks its freshness through per-URL
 * access timestamps stored in the client configuration. ReadContent deserializes the file as JSON.
 * WriteContent saves new content only when it is newer than what GetUtcLastUpdate reports, then
 * stamps every URL path of the cache setting, may advance LastTimeOnline, and saves the client
 * configuration. GetAllUrlPathsFromCacheSetting supplies the paths for both stamping and lookup,
 * so reads and writes agree on which entries belong to this cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	internal class FileCache<T> : IContentCache<T>, IContentCache where T : class
	{
		protected CacheSetting _cacheSetting;

		protected WebService _webService;

		protected ClientConfigurationManager _clientConfigurationManager;

		protected IFileIO _fileIO;

		protected Logger _logger = Logger.Instance();

		/// <summary>
		/// DateTime.MinValue stands for no usable timestamp, so any real timestamp compares as
		/// newer.
		/// </summary>
		public DateTime UtcTimeStamp => GetUtcLastUpdate() ?? DateTime.MinValue;

		protected void Log(ICSEventId icsEventId, string logMessage, EventKind kind, LogLevel logLevel, Exception exception = null, [CallerMemberName] string member = "<unknown>")
		{
			_logger?.Log(icsEventId, "FileCache." + member, logMessage, kind, logLevel, exception);
		}

		public FileCache(CacheSetting cacheSetting, WebService webService, ClientConfigurationManager clientConfigurationManager, IFileIO fileIO)
		{
			_cacheSetting = cacheSetting;
			_webService = webService;
			_clientConfigurationManager = clientConfigurationManager;
			_fileIO = fileIO;
		}

		public virtual T ReadContent()
		{
			Log(ICSEventId.ICSNone, "Getting content from file: " + _cacheSetting.FileName, EventKind.Technical, LogLevel.Info, null, "ReadContent");
			string fileContent = _fileIO.LoadStringFromEncryptedFile(_cacheSetting.FileName, !_cacheSetting.UseXmlExtension, true);
			// An empty or missing file reads as null, as does content that fails to deserialize
			// with one of the caught exception types.
			if (string.IsNullOrEmpty(fileContent))
			{
				return null;
			}
			try
			{
				return SerializationJSON.DeserializeJSON<T>(fileContent);
			}
			catch (Exception e) when (e is SerializationException || e is InvalidDataContractException || e is CommonServiceException)
			{
				return null;
			}
		}

		public virtual void WriteContent(T content, DateTime utcTimeStamp)
		{
			_clientConfigurationManager.SyncClientConfiguration();
			DateTime? utcLastUpdate = GetUtcLastUpdate();
			// Skips the write when the stored timestamp is at least the new one and not in the
			// future. For example, stored 10:00 with new 09:00 is skipped, while stored 10:00 with
			// new 11:00 is written. A null stored value makes both comparisons false, so the
			// content is written.
			if (utcLastUpdate >= utcTimeStamp && utcLastUpdate <= DateTime.UtcNow)
			{
				return;
			}
			try
			{
				ClientConfiguration clientConfiguration = _clientConfigurationManager.SyncClientConfiguration();
				// Strings are stored as they are; any other content is serialized to JSON first.
				_fileIO.SaveStringToEncryptedFile(content as string ?? SerializationJSON.SerializeJSON(content), _cacheSetting.FileName, !_cacheSetting.UseXmlExtension);
				string[] allUrlPathsFromCacheSetting = GetAllUrlPathsFromCacheSetting(_cacheSetting, clientConfiguration, _webService.Parameters);
				string[] urlPaths = allUrlPathsFromCacheSetting;
				foreach (string path in urlPaths)
				{
					clientConfiguration.AddOrUpdateLastAccess(path, utcTimeStamp);
				}
				DateTime lastTimeOnline = _clientConfigurationManager.GetLastTimeOnline();
				// LastTimeOnline only moves forward; it is stored encrypted in the sortable "s"
				// format with invariant culture.
				if (utcTimeStamp > lastTimeOnline)
				{
					clientConfiguration.LastTimeOnline = Encryption.Encrypt(utcTimeStamp.ToString("s", CultureInfo.InvariantCulture));
				}
			}
			catch (Exception ex) when (ex is CommonServiceException || ex is FormatException || ex is ArgumentException || ex is SerializationException || ex is InvalidDataContractException || ex is InvalidOperationException)
			{
				// The listed failures are logged, not rethrown, and the client configuration is
				// still saved below; other exception types propagate and skip the save.
				Logger.Instance()?.Log(ICSEventId.ICS0133, "CommonServiceHelper.WriteContent", ex.Message, EventKind.Technical, LogLevel.Error, ex);
			}
			_clientConfigurationManager.SaveClientConfiguration();
		}

		protected DateTime? GetUtcLastUpdate()
		{
			try
			{
				ClientConfiguration clientConfiguration = _clientConfigurationManager.ClientConfiguration;
				string[] allPaths = GetAllUrlPathsFromCacheSetting(_cacheSetting, clientConfiguration, _webService.Parameters);
				// This is a prefix match with ordinal comparison, so an access entry whose key
				// extends any cache path counts toward this cache.
				Models.KeyValuePair<string, DateTime>[] matchingEntries = clientConfiguration.LastWebserviceAccess.Where((Models.KeyValuePair<string, DateTime> access) => allPaths.Any((string path) => access.Key.StartsWith(path, StringComparison.Ordinal))).ToArray();
				if (matchingEntries.Length == 0)
				{
					return null;
				}
				DateTime newestTimeStamp = matchingEntries.Max((Models.KeyValuePair<string, DateTime> pair) => pair.Value);
				newestTimeStamp = DateTime.SpecifyKind(newestTimeStamp, DateTimeKind.Utc);
				// A newest timestamp that lies in the future is treated as no usable timestamp.
				if (newestTimeStamp > DateTime.UtcNow)
				{
					return null;
				}
				// SingleOrDefault throws InvalidOperationException when the service's own address
				// appears more than once; that exception is caught below and yields null.
				DateTime? ownTimeStamp = (from pair in matchingEntries
					where pair.Key == _webService.RelativeWebServiceAddress
					select (DateTime?)pair.Value).SingleOrDefault();
				// Returns null if this service's own entry is missing or older than the newest
				// matching one. For example, own 08:00 with another path at 09:00 gives null, so
				// the next write is not skipped.
				if (!ownTimeStamp.HasValue || ownTimeStamp.Value < newestTimeStamp)
				{
					return null;
				}
				return newestTimeStamp;
			}
			catch (Exception e) when (e is ArgumentNullException || e is InvalidOperationException)
			{
				return null;
			}
		}

		protected static string[] GetAllUrlPathsFromCacheSetting(CacheSetting cacheSetting, ClientConfiguration clientConfiguration, string[] param)
		{
			// Relative addresses of every configured web service call with the given parameters,
			// followed by each obsolete URL with the joined parameters appended.
			IEnumerable<string> concat = cacheSetting.WebServiceCalls.Select((WebServiceCall webServiceCall) => WebService.GetWebService(webServiceCall, clientConfiguration.SelectedEnvironment, clientConfiguration.IsUseCiphering, param).RelativeWebServiceAddress);
			string joinedParam = WebService.JoinPaths(param);
			return concat.Concat(cacheSetting.ObsoleteUrls.Select((string path) => WebService.JoinPaths(new string[2]
			{
				path,
				joinedParam
			}))).ToArray();
		}
	}
}

/*
 * A FileCache variant for location-based parameters that stores the list inside a
 * LocationBasedParameterList wrapper carrying an interface version and a change date. ReadContent
 * unwraps that wrapper back into a list and WriteContent builds it; freshness checks, URL stamping
 * and the LastTimeOnline update follow the base class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	internal class LocationBasedParameterFileCache<T> : FileCache<T> where T : class
	{
		public LocationBasedParameterFileCache(CacheSetting cacheSetting, WebService webService, ClientConfigurationManager clientConfigurationManager, IFileIO fileIO)
			: base(cacheSetting, webService, clientConfigurationManager, fileIO)
		{
		}

		public override T ReadContent()
		{
			Log(ICSEventId.ICSNone, "Getting content from file: " + _cacheSetting.FileName, EventKind.Technical, LogLevel.Info, null, "ReadContent");
			string fileContent = _fileIO.LoadStringFromEncryptedFile(_cacheSetting.FileName, !_cacheSetting.UseXmlExtension, true);
			if (string.IsNullOrEmpty(fileContent))
			{
				return null;
			}
			try
			{
				// The wrapper's list is copied into a new List and cast with as, so a T that is
				// not compatible with List<LocationBasedParameter> yields null. A null parameter
				// list makes ToList throw ArgumentNullException, which is caught below.
				object result = SerializationJSON.DeserializeJSON<LocationBasedParameterList>(fileContent).LocationBasedParameters.ToList();
				return result as T;
			}
			catch (Exception e) when (e is ArgumentNullException || e is SerializationException || e is InvalidDataContractException || e is CommonServiceException)
			{
				return null;
			}
		}

		public override void WriteContent(T content, DateTime utcTimeStamp)
		{
			// Content of any other type is ignored without error, before the client configuration
			// is synced or saved.
			if (!(content is List<LocationBasedParameter>))
			{
				return;
			}
			_clientConfigurationManager.SyncClientConfiguration();
			DateTime? utcLastUpdate = GetUtcLastUpdate();
			if (utcLastUpdate >= utcTimeStamp && utcLastUpdate <= DateTime.UtcNow)
			{
				return;
			}
			try
			{
				ClientConfiguration clientConfiguration = _clientConfigurationManager.SyncClientConfiguration();
				// ChangeDate records the service timestamp passed in, not the time of writing.
				LocationBasedParameterList cachedContent = new LocationBasedParameterList
				{
					LocationBasedParameters = content as List<LocationBasedParameter>,
					InterfaceVersion = InterfaceVersion.LocationBasedParameter,
					ChangeDate = utcTimeStamp
				};
				_fileIO.SaveStringToEncryptedFile(SerializationJSON.SerializeJSON(cachedContent), _cacheSetting.FileName, !_cacheSetting.UseXmlExtension);
				string[] allUrlPathsFromCacheSetting = GetAllUrlPathsFromCacheSetting(_cacheSetting, clientConfiguration, _webService.Parameters);
				string[] urlPaths = allUrlPathsFromCacheSetting;
				foreach (string path in urlPaths)
				{
					clientConfiguration.AddOrUpdateLastAccess(path, utcTimeStamp);
				}
				DateTime lastTimeOnline = _clientConfigurationManager.GetLastTimeOnline();
				if (utcTimeStamp > lastTimeOnline)
				{
					clientConfiguration.LastTimeOnline = Encryption.Encrypt(utcTimeStamp.ToString("s", CultureInfo.InvariantCulture));
				}
			}
			catch (Exception ex) when (ex is CommonServiceException || ex is FormatException || ex is ArgumentException || ex is SerializationException || ex is InvalidDataContractException || ex is InvalidOperationException)
			{
				Logger.Instance()?.Log(ICSEventId.ICS0133, "CommonServiceHelper.WriteContent", ex.Message, EventKind.Technical, LogLevel.Error, ex);
			}
			// As in the base class, the configuration is saved even after a caught failure.
			_clientConfigurationManager.SaveClientConfiguration();
		}
	}
}

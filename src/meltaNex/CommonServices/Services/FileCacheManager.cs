/*
 * Chooses the file cache implementation for a web service: the LocationBasedParameter service gets
 * a cache that wraps its list in a versioned container, and every other service gets the generic
 * FileCache.
 */
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Models;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	internal class FileCacheManager
	{
		private readonly ClientConfigurationManager _clientConfigurationManager;

		private readonly IFileIO _fileIO;

		public FileCacheManager(ClientConfigurationManager clientConfigurationManager, IFileIO fileIO)
		{
			_clientConfigurationManager = clientConfigurationManager;
			_fileIO = fileIO;
		}

		public IContentCache<T> GetFileCache<T>(CacheSetting cacheSetting, WebService webService) where T : class
		{
			if (webService.Name == WebServiceCall.LocationBasedParameter)
			{
				return new LocationBasedParameterFileCache<T>(cacheSetting, webService, _clientConfigurationManager, _fileIO);
			}
			return new FileCache<T>(cacheSetting, webService, _clientConfigurationManager, _fileIO);
		}
	}
}

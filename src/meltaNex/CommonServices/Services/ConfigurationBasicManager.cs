/*
 * Holds the basic server configuration for this client, loading it lazily through the cacheable
 * content manager on first read and persisting it to an encrypted file. The shared static
 * reader-writer lock guards access: GetConfigurationBasicThreadSafe reads under an upgradeable
 * read lock, and SaveConfigurationBasic writes under the write lock. Loading builds request
 * parameters from the client configuration and then pushes the server's central time into the
 * client configuration manager.
 */
using System;
using System.Reflection;
using System.Threading;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	internal class ConfigurationBasicManager
	{
		/// <summary>
		/// Static, so every instance shares one lock; recursion is allowed, so a thread already
		/// holding the lock may enter it again.
		/// </summary>
		internal static readonly ReaderWriterLockSlim ConfigBasicReaderWriterLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		private ConfigurationBasic _configurationBasic;

		private readonly IFileIO _fileIO;

		private readonly ClientConfigurationManager _clientConfigurationManager;

		private readonly CacheableContentManager _cacheableContentManager;

		private readonly Logger _logger;

		internal ConfigurationBasic ConfigurationBasic
		{
			get
			{

				// Failures while loading are logged and turned into a null result instead of
				// propagating: BaseException is logged at Fatal level and CommonServiceException
				// at Error level.
				try
				{
					if (_configurationBasic == null)
					{
						LoadConfigurationBasic(forceUpdate: false);
					}
					return _configurationBasic;
				}
				catch (BaseException exception)
				{
					_logger?.Log(ICSEventId.ICS0001, "ConfigurationBasicManager.ConfigurationBasic.get", "Could not load server configuration.", EventKind.Technical, LogLevel.Fatal, exception);
				}
				catch (Exception exception) when (exception is CommonServiceException)
				{
					_logger?.Log(ICSEventId.ICS0001, "ConfigurationBasicManager.ConfigurationBasic.get", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				return null;
			}
			set
			{

				try
				{
					_logger?.Log(ICSEventId.ICSNone, "ConfigurationBasicManager.ConfigurationBasic.set", "Enter", EventKind.Technical, LogLevel.Debug);
					// The value is assigned only when the calling assembly passes the access
					// check; otherwise it is dropped without error.
					if (SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
					{
						_configurationBasic = value;
					}
				}
				catch (Exception e) when (!(e is CommonServiceException))
				{
					// Any exception other than CommonServiceException is logged and wrapped with
					// ICS0133; a CommonServiceException passes through unchanged.
					_logger?.Log(ICSEventId.ICS0133, "ConfigurationBasicManager.ConfigurationBasic.set", e.Message, EventKind.Technical, LogLevel.Error, e);
					throw new CommonServiceException(ICSEventId.ICS0133, e);
				}
				finally
				{
					_logger?.Log(ICSEventId.ICSNone, "ConfigurationBasicManager.ConfigurationBasic.set", "Exit", EventKind.Technical, LogLevel.Debug);
				}
			}
		}

		internal ConfigurationBasicManager(IFileIO fileIO, ClientConfigurationManager clientConfigurationManager, CacheableContentManager cacheableContentManager, Logger logger)
		{
			_logger = logger;
			_fileIO = fileIO;
			_clientConfigurationManager = clientConfigurationManager;
			_cacheableContentManager = cacheableContentManager;
		}

		internal ConfigurationBasic GetConfigurationBasicThreadSafe()
		{
			// Upgradeable mode admits one holder at a time, so a lazy load triggered by the getter
			// runs for only one such caller.
			ConfigBasicReaderWriterLock.EnterUpgradeableReadLock();
			try
			{
				return ConfigurationBasic;
			}
			finally
			{
				ConfigBasicReaderWriterLock.ExitUpgradeableReadLock();
			}
		}

		internal void SaveConfigurationBasic()
		{
			ConfigBasicReaderWriterLock.EnterWriteLock();
			try
			{
				// Nothing is written when there is no configuration or no InterfaceVersion,
				// because the target file name comes from InterfaceVersion.CacheFileName.
				if (ConfigurationBasic?.InterfaceVersion != null)
				{
					_fileIO.SaveStringToEncryptedFile(SerializationJSON.SerializeJSON(ConfigurationBasic), ConfigurationBasic.InterfaceVersion.CacheFileName, true);
					// ChangeDate is set in local time after serialization, so the saved file keeps
					// the value it had before this call.
					ConfigurationBasic.ChangeDate = DateTime.Now;
				}
			}
			finally
			{
				ConfigBasicReaderWriterLock.ExitWriteLock();
			}
		}

		internal void LoadConfigurationBasic(bool forceUpdate)
		{
			_logger?.Log(ICSEventId.ICSNone, "ConfigurationBasicManager.LoadServerConfigurationsBasic", "Load configurationsBasic Data", EventKind.Technical, LogLevel.Info);
			ClientConfiguration clientConfiguration = _clientConfigurationManager.ClientConfiguration;
			// Missing distribution partner or outlet numbers are sent as the literal text "null"
			// rather than dropped, so both parameter positions stay filled.
			string[] param = new string[2]
			{
				clientConfiguration.DistributionPartnerNumber ?? "null",
				clientConfiguration.OutletNr ?? "null"
			};
			// Assigns through the property setter, so the access check applies; forceUpdate is
			// passed on to the cache manager unchanged.
			ConfigurationBasic = _cacheableContentManager.GetCacheableContent<ConfigurationBasic>(WebServiceCall.ConfigurationsBasic, forceUpdate, null, null, param);
			_clientConfigurationManager.SetServerTimeMunich(ConfigurationBasic.CentralServerTime);
		}
	}
}

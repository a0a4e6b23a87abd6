/*
 * Static helpers that wrap server calls, timestamp bookkeeping, configuration copying and logging
 * for the common services layer. The three send methods and most other public helpers follow one
 * pattern. Arguments are checked first, with ArgumentException thrown outside the try, so those
 * exceptions reach the caller unchanged. The work then runs inside a try whose filter lets any
 * BaseException pass through untouched. Every other exception is logged and rethrown as
 * CommonServiceException with ICS0133. The only shared state is the cached test environment list,
 * which GetTestEnvironmentList fills on its first successful load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using ClientConfiguration = IXVIVAN.meltaNex.CommonServices.Models.ClientConfiguration;

namespace IXVIVAN.meltaNex.CommonServices.Services.Helper
{
	/// <summary>
	///   Helper functions delivering common services.
	/// </summary>
	internal static class CommonServiceHelper
	{
		#region Constants and Fields

		// ReSharper disable InconsistentNaming
		private static List<Models.Environment> _environmentList;
		// ReSharper restore InconsistentNaming

		#endregion Constants and Fields

		#region Methods

		/// <summary>
		///   Returns all Environments defined as Test-Environment.
		/// </summary>
		/// <returns> Test-Environments. </returns>
		internal static List<Models.Environment> GetTestEnvironmentList()
		{
			// The list is cached only after a successful load, so while it is still null every
			// call checks the file again.
			if (_environmentList != null)
			{
				return _environmentList;
			}

			// Only CommonServiceException and ArgumentException are caught here; they are logged
			// and the method returns whatever the cache holds, which is null if the load failed.
			// Any other exception type propagates to the caller.
			try
			{
				IFileIO utility = new FileIO();

				// The combined path is used only for the existence check below; the load itself is
				// keyed on Models.Environment.ClassName.
				string environmentsFilePath = Path.Combine(utility.FindCommonServicesPath(), "Environments.xml");
				if (!File.Exists(environmentsFilePath))
				{
					// if file does not exist no test environments available
					return _environmentList;
				}

				// The cache is assigned only if LoadFromFile returns without throwing. If it
				// throws, the field keeps its previous value.
				_environmentList = utility.LoadFromFile<List<Models.Environment>>(Models.Environment.ClassName);

				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.GetTestEnvironmentList", "Serialize successful:  Environments.xml", EventKind.Technical, LogLevel.Info);
				}
			}
			catch (CommonServiceException csException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.GetTestEnvironmentList", csException.Message, EventKind.Technical, LogLevel.Error, csException);
				}
			}
			catch (ArgumentException argException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0123, "CommonServiceHelper.GetTestEnvironmentList", argException.Message, EventKind.Technical, LogLevel.Error, argException);
				}
			}

			// This line is reached after a successful load or after one of the two caught
			// exceptions. In the second case the value is null unless an earlier call had already
			// filled the cache.
			return _environmentList;
		}

		/// <summary>
		///   Sends given file to server denoted by WebService address using credentials given in Configuration.
		/// </summary>
		/// <param name="webService"> Web service connect to. </param>
		/// <param name="configuration"> Contains credentials to use. </param>
		/// <param name="filePath"> File to send. </param>
		/// <param name="communication"> Communication instance to use. </param>
		/// <exception cref="ArgumentException"> Thrown if webService or configuration or are null or filePath is empty or null </exception>
		/// <exception cref="CommonServiceException"> Thrown if File Not Found or any other error. </exception>
		internal static void SendFileToServer(WebService webService, ClientConfiguration configuration, string filePath, ICommunication communication)
		{
			// Checks run in parameter order, so with several bad arguments only the first one is
			// reported.
			if (webService == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(webService));
			}

			if (configuration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(configuration));
			}

			if (string.IsNullOrEmpty(filePath))
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null nor empty: ", nameof(filePath));
			}

			if (communication == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(communication));
			}

			try
			{
				// The client id passed here is ClientIdTerminalMode. The password is the result of
				// GetSyncedPassword passed through Encryption.GetSecuredDecryptedPassword just
				// before the call, so a failure in either step is also wrapped below.
				communication.SendFileToServer(configuration.ClientIdTerminalMode, Encryption.GetSecuredDecryptedPassword(configuration.GetSyncedPassword()), webService, filePath);

				Logger logger = Logger.Instance();
				{
					// The success entry is written only after SendFileToServer returns. If the
					// send throws, only the error entry below is logged.
					logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.SendFileToServer", string.Format(CultureInfo.InvariantCulture, "Successfully sent file {0} to server {1}", filePath, webService.FullWebServiceAddress), EventKind.Technical, LogLevel.Info);
				}
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.SendFileToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}
		
		/// <summary>
		///   Sends given LoD file to server denoted by WebService address using credentials given in Configuration.
		/// </summary>
		/// <param name="webService"> Web service connect to. </param>
		/// <param name="configuration"> Contains credentials to use. </param>
		/// <param name="filePath"> File to send. </param>
		/// <param name="communication"> Communication instance to use. </param>
		/// <exception cref="ArgumentException"> Thrown if webService or configuration or are null or filePath is empty or null </exception>
		/// <exception cref="CommonServiceException"> Thrown if File Not Found or any other error. </exception>
		internal static void SendLoDToServer(WebService webService, ClientConfiguration configuration, long requestID , string filePath, int partNr, string checkSum, ICommunication communication)
		{
			if (webService == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(webService));
			}

			if (configuration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(configuration));
			}

			if (string.IsNullOrEmpty(filePath))
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null nor empty: ", nameof(filePath));
			}

			// Unlike filePath, partNr and requestID are not range-checked here; only checkSum gets
			// an extra null-or-empty check.
			if (string.IsNullOrEmpty(checkSum))
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null nor empty: ", nameof(checkSum));
			}

			if (communication == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(communication));
			}

			try
			{
				// The LoD send uses configuration.ClientId, whereas the file and data sends use
				// ClientIdTerminalMode.
				communication.SendLoDToServer(configuration.ClientId, Encryption.GetSecuredDecryptedPassword(configuration.GetSyncedPassword()), webService, requestID , filePath , partNr , checkSum);

				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.SendLoDToServer", string.Format(CultureInfo.InvariantCulture, "Successfully sent LoD file {0} to server {1}", filePath, webService.FullWebServiceAddress), EventKind.Technical, LogLevel.Info);
				}
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.SendLoDToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}

		/// <summary>
		///   Sends given data to server denoted by WebService address using credentials given in Configuration.
		/// </summary>
		/// <param name="webService"> Web service connect to. </param>
		/// <param name="configuration"> Contains credentials to use. </param>
		/// <param name="dataToSend"> Object to send. </param>
		/// <param name="communication"> Communication instance to use. </param>
		/// <exception cref="ArgumentException"> Thrown if webService or configuration or are null. </exception>
		/// <exception cref="CommonServiceException"> Thrown if any other error. </exception>
		internal static void SendDataToServer(WebService webService, ClientConfiguration configuration, object dataToSend, ICommunication communication)
		{
			// dataToSend is not checked and may be null; it is passed to the communication layer
			// as given.
			if (webService == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(webService));
			}

			if (configuration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(configuration));
			}

			if (communication == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(communication));
			}

			try
			{
				// The send happens before the log text is built. An exception raised while
				// ObjectToStringHelper formats the object is still inside the try, so it is
				// wrapped as ICS0133 even though the data was already sent.
				communication.SendDataToServer(configuration.ClientIdTerminalMode, Encryption.GetSecuredDecryptedPassword(configuration.GetSyncedPassword()), webService, dataToSend);
				StringBuilder logInfo = new StringBuilder();
				// The whole object, rendered by ObjectToStringHelper, ends up in an Info log
				// entry.
				logInfo.Append("Successfully sent following data: ").Append(ObjectToStringHelper.ObjectToString(dataToSend)).Append(" to server " + webService.FullWebServiceAddress);

				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.SendDataToServer", logInfo.ToString(), EventKind.Technical, LogLevel.Info);
				}
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.SendDataToServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}

		/// <summary>
		///   Logs past exceptions.
		/// </summary>
		/// <param name="baseException"> The exception to log. </param>
		/// <param name="location"> The error location. </param>
		/// <param name="eventKind"> Event kind. Default Technical. </param>
		/// <param name="logLevel"> Log level. Default LogLevel.Error.</param>
		internal static void LogBaseException(BaseException baseException, string location, EventKind eventKind = EventKind.Technical, LogLevel logLevel = LogLevel.Error)
		{
			// The type tests run top to bottom and the first match wins. If one of these exception
			// types derives from another, its position in this chain decides which event id and
			// prefix it gets.
			if (baseException is ServerUnavailableException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0007, location, "Server not available: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is CommonServiceException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, location, "CommonService Exception: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is ServerException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0007, location, "Application Server error: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is ProxyException proxyException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0008, location, "Proxy error connecting to address: " + proxyException.Address + " : " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is AuthorizationException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0005, location, "Authorization failed: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is DeviceConfigException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0137, location, "Device configuration not available: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else if (baseException is ApplicationUnavailableException)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0116, location, "Application not installed: " + baseException.Message, eventKind, logLevel, baseException);
				}
			}
			else
			{
				// Any BaseException not matched above falls back to ICS0001 with the bare message
				// and no prefix.
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0001, location, baseException.Message, eventKind, logLevel, baseException);
				}
			}
		}

		/// <summary>
		/// Writes encrypted "last access", "last time online" and server-time values into the
		/// client configuration. A timestamp is only replaced when the new value is later.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Create logger - no dispose")]
		internal static void SetTimeStampsLocalAndServer(string webSrvRelAddress, ConfigurationBasic configBasic, ClientConfiguration clientConfiguration, DateTime lastTimeOnline, DateTime serverTimeMunich)
		{
			if (string.IsNullOrEmpty(webSrvRelAddress))
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null not empty: ", nameof(webSrvRelAddress));
			}

			if (clientConfiguration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(clientConfiguration));
			}

			// If the calling assembly fails the access check, the method returns silently and
			// nothing is written. The argument checks above still throw first.
			if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
			{
				return;
			}

			// One UTC instant is read once and reused for every entry, so the address, all mapped
			// keys and LastTimeOnline share the same value.
			DateTime localDateTimeNow = DateTime.UtcNow;

			try
			{
				// native client configuration 
				clientConfiguration.AddOrUpdateLastAccess(webSrvRelAddress, localDateTimeNow);
				// Each key mapped from the relative address, distribution partner number and
				// outlet number also gets the same last-access time. ToList().ToArray()
				// materializes the sequence before the loop.
				string[] webServiceKeys = WebService.GetMappedKeysForTimestamps(webSrvRelAddress, clientConfiguration.DistributionPartnerNumber, clientConfiguration.OutletNr).ToList().ToArray();
				foreach (string mappedKey in webServiceKeys)
				{
					clientConfiguration.AddOrUpdateLastAccess(mappedKey, localDateTimeNow);
				}

				// DateTime comparison uses ticks only and ignores Kind, so lastTimeOnline is
				// compared as if it were UTC. If it is not later than now, LastTimeOnline keeps
				// its old value.
				if (localDateTimeNow > lastTimeOnline)
				{
					// The "s" format gives a sortable invariant text of the form
					// yyyy-MM-ddTHH:mm:ss, and that text is what gets encrypted and stored.
					clientConfiguration.LastTimeOnline = Encryption.Encrypt(localDateTimeNow.ToString("s", CultureInfo.InvariantCulture));
				}

				// Timestamps from Server
				if (configBasic != null)
				{
					// convert Munich Server Time to UTC
					string centralServerTime = Convert.ToString(configBasic.CentralServerTime, CultureInfo.InvariantCulture);
					// The server value is converted to an invariant string and parsed with this
					// single compact pattern. For example, a value shaped yyyyMMddTHHmmss such as
					// 20000101T120000 matches.
					string[] dateTimeFormatString = new string[] {"yyyyMMddTHHmmss"};
					DateTime utcServerTimeMunich = DateTimeConverter.GetUTCDateTime(centralServerTime, dateTimeFormatString);

					// The stored server time only moves forward: a parsed value earlier than or
					// equal to serverTimeMunich leaves it unchanged. If configBasic is null, this
					// block is skipped entirely.
					if (utcServerTimeMunich > serverTimeMunich)
					{
						clientConfiguration.ServerTimeMunich = Encryption.Encrypt(utcServerTimeMunich.ToString("s", CultureInfo.InvariantCulture));
					}
				}
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.SetTimeStampsLocalAndServer", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}

				// Failures from the configuration update, key mapping, parsing or encryption all
				// surface as CommonServiceException with ICS0133, unless they are already
				// BaseException subtypes.
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}

		/// <summary>
		/// Logs a SerializationException under ICS0144 and returns the wrapping exception instead
		/// of throwing it, so the caller decides where to throw.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Logger - no dispose.")]
		internal static CommonServiceException HandleSerializationException(SerializationException exception, string location)
		{
			// Both arguments must be non-null. An empty location is accepted.
			if (exception == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(exception));
			}

			if (location == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(location));
			}
			
			Logger logger = Logger.Instance();
			{
				logger?.Log(ICSEventId.ICS0144, location, "Reason: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
			}

			return new CommonServiceException(ICSEventId.ICS0144, exception);
		}

		/// <summary>
		/// Delegates the decision to ClientConfiguration.IsTrustedOperation with lastTimeOnline and
		/// a fixed value of 14. Only the exception handling is added here.
		/// </summary>
		internal static bool TrustedOperation(ClientConfiguration clientConfiguration, DateTime lastTimeOnline)
		{
			if (clientConfiguration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(clientConfiguration));
			}

			try
			{
				// The boolean comes straight from the configuration object. This helper neither
				// inverts nor caches it.
				return clientConfiguration.IsTrustedOperation(lastTimeOnline, 14);
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.TrustedOperation", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}

		/// <summary>
		/// Never throws and returns nothing. An invalid, null or empty path only produces an Info
		/// log entry, so callers cannot tell the outcome from this method.
		/// </summary>
		internal static void ValidatePath(string path)
        {
			// A null or empty path short-circuits before HasPathInvalidChars is called and goes to
			// the logging branch.
			if (!string.IsNullOrEmpty(path) && path.HasPathInvalidChars() == false)
            {
				return;
            }

			Logger logger = Logger.Instance();
			{
				logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.ValidatePath", "Path contains invalid characters: " + path, EventKind.Technical, LogLevel.Info);
			}				
		}

		/// <summary>
		///   Checks if machine GUID is present or not
		/// </summary>
		/// <returns></returns>
		/// <exception cref="CommonServiceException">Thrown if any exception occurs</exception>
		/// <exception cref="DeviceConfigException">Thrown if device id/device does not exist</exception>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "logger - no dispose")]
		internal static bool TestMachineGuid()
		{
			// Returns true or throws; false is never returned. A missing or malformed id ends in
			// DeviceConfigException, and any failure while reading it ends in
			// CommonServiceException.
			try
			{
				// Hyphens are removed before the length test. A standard GUID string in 8-4-4-4-12
				// form is 36 characters; without its 4 hyphens it is 32, which passes below.
				var id = IXVIVAN.meltaNex.CommonServices.Infrastructure.SystemInformation.GetClientId().Replace("-", string.Empty);
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICSNone, "CommonServiceHelper.TestMachineGuid", "Test if Machine GUID is valid: " + id, EventKind.Technical, LogLevel.Info);
				}

				// Only the length is checked, not whether the characters are hexadecimal. A null
				// id never gets here, because Replace on null throws and the catch wraps that
				// failure.
				if (!string.IsNullOrEmpty(id) && id.Length == 32)
				{
					return true;
				}

				// if the GUID is not valid, then show warning message
				logger = Logger.Instance();
				{
					// After this warning, execution leaves the try and reaches the ICS0115 path
					// below.
					logger?.Log(ICSEventId.ICS0123, "CommonServiceHelper.TestMachineGuid", "Machine GUID of Device is not valid: " + id, EventKind.Technical, LogLevel.Warning);
				}
			}
			catch (Exception exception)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.TestMachineGuid", "Failed: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}

				throw new CommonServiceException(ICSEventId.ICS0133.ToText() + "-Failed checking the machine ID", exception);
			}

			Logger log = Logger.Instance();
			{
				// The ICS0115 entry is logged with a null message; the event id alone identifies
				// the case.
				log?.Log(ICSEventId.ICS0115, "CommonServiceHelper.TestMachineGuid", null, EventKind.Technical, LogLevel.Warning);
			}

			// if no GUID available, then show warning message
			throw new DeviceConfigException(ICSEventId.ICS0115);
		}

		/// <summary>
		/// Copies the admin settings onto the given configuration object in place and returns that
		/// same instance.
		/// </summary>
		internal static ClientConfiguration SetAdminClientSettings(ISPIAdminConfiguration dwlConfig, ClientConfiguration clientConfiguration)
		{
			if (dwlConfig == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(dwlConfig));
			}

			if (clientConfiguration == null)
			{
				throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", nameof(clientConfiguration));
			}

			try
			{
				// Each property is overwritten unconditionally, so null or default values from
				// dwlConfig replace whatever the client configuration held before.
				clientConfiguration.SelectedEnvironmentName = dwlConfig.SelectedEnvironmentName;
				clientConfiguration.LocalLanguage = dwlConfig.LocalLanguage;
				clientConfiguration.IsLocalLanguageModified = dwlConfig.IsLocalLanguageModified;
				clientConfiguration.InstallUpdatedSilent = dwlConfig.InstallUpdatedSilent;
				clientConfiguration.DownloadDevice = dwlConfig.DownloadDevice;
				clientConfiguration.AutoStart = dwlConfig.AutoStart;
				clientConfiguration.DownloaderStartTime = dwlConfig.DownloaderStartTime;
				clientConfiguration.DownloaderEndTime = dwlConfig.DownloaderEndTime;
				clientConfiguration.DownloaderJobPriority = dwlConfig.DownloaderJobPriority;

				// All seven DayOfWeek values are visited, so every day ends up either added to or
				// removed from the download-limited set. The result mirrors dwlConfig exactly
				// instead of merging with earlier limits.
				foreach (DayOfWeek dayOfWeek in Enum.GetValues(typeof(DayOfWeek)).Cast<DayOfWeek>().ToList())
				{
					if (dwlConfig.IsDayLimitedForDownload(dayOfWeek))
					{
						clientConfiguration.AddDayToLimitedForDownload(dayOfWeek);
					}
					else
					{
						clientConfiguration.RemoveDayFromLimitedForDownload(dayOfWeek);
					}
				}
				
				// This is the last assignment. If anything above throws, the configuration is left
				// partly updated before the exception is wrapped.
				clientConfiguration.IsContinuousWorkingPermitted = dwlConfig.IsContinuousWorkingPermitted;
			}
			catch (Exception exception) when (!(exception is BaseException))
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.SetAdminClientSettings", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}

			return clientConfiguration;
		}

		internal static bool EvaluateConfirmNewPWDResult(string confirmResult)
		{
			// The match is case-insensitive but not trimmed. "ok" and "Ok" return true, while "
			// OK", "OK." and null return false.
			return !string.IsNullOrEmpty(confirmResult) && confirmResult.Equals("OK", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Writes to the Windows Application event log under a fixed source, creating that source
		/// the first time if it does not exist.
		/// </summary>
		internal static void EventLog(string logMessage, EventLogEntryType type)
        {
			try
            {
				// Creating an event source normally requires administrative rights. The resulting
				// SecurityException or InvalidOperationException is handled by the first catch
				// below.
				if (!System.Diagnostics.EventLog.SourceExists("IXVIVAN ISPI CommonService"))
                {
					System.Diagnostics.EventLog.CreateEventSource("IXVIVAN ISPI CommonService", "Application");
				}

				var entryAssembly = Assembly.GetEntryAssembly();
				// GetEntryAssembly can return null, for example when the process is started from
				// unmanaged code. The null then concatenates as an empty string in the message.
				var applicationName = entryAssembly != null ? entryAssembly.FullName : null;
				var cSVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
				// The caller's text is placed after a header naming the application, the executing
				// assembly version and the current working directory.
				logMessage = "Application: " + applicationName + ", iCS Version: " + cSVersion + System.Environment.NewLine + "Execution folder: " + System.Environment.CurrentDirectory + System.Environment.NewLine + logMessage;
				System.Diagnostics.EventLog.WriteEntry("IXVIVAN ISPI CommonService", logMessage, type);
			}
			catch(Exception exc) when (exc is SecurityException || exc is ArgumentException || exc is InvalidOperationException || exc is System.ComponentModel.Win32Exception)
            {
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0001, "CommonServiceHelper.EventLog", exc.Message, EventKind.Technical, LogLevel.Error, exc);
				}
			}
			catch (Exception exception)
			{
				Logger logger = Logger.Instance();
				{
					logger?.Log(ICSEventId.ICS0133, "CommonServiceHelper.EventLog", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				}

				// Any other exception is logged and rethrown as CommonServiceException with
				// ICS0133.
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
		}

		#endregion Methods
	}
}

/*
 * Uploads a file from a local path to the server, either as a log-file upload or as an on-demand
 * error report; the two methods differ only in the WebServiceCall they use. Each one refreshes the
 * test sync password through the web service manager, resolves the service for the client's
 * selected environment and ciphering setting, and sends the file with the communication object.
 * Failures are handled the same way in both: argument and authorization errors are logged and
 * rethrown, and an authorization failure also clears cached content.
 */
using System;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Services.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
	internal class ErrorReportManager
	{
		private readonly ICommunication _communication;

		private readonly ClientConfigurationManager _clientConfigurationManager;

		private readonly WebServiceManager _webServiceManager;

		private readonly CacheableContentManager _cacheableContentManager;

		private readonly Logger _logger;

		public ErrorReportManager(ClientConfigurationManager clientConfigurationManager, WebServiceManager webServiceManager, CacheableContentManager cacheableContentManager, ICommunication communication, Logger logger)
		{
			_clientConfigurationManager = clientConfigurationManager;
			_webServiceManager = webServiceManager;
			_cacheableContentManager = cacheableContentManager;
			_communication = communication;
			_logger = logger;
		}

		internal void UploadErrorReport(string path)
		{
			try
			{
				_logger?.Log(ICSEventId.ICSNone, "ErrorReportManager.UploadErrorReport", "Enter Upload error report: " + path, EventKind.Technical, LogLevel.Info);
				// A null path is rejected up front with ICS0123; an empty path is not checked
				// here.
				if (path == null)
				{
					throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", "path");
				}
				_webServiceManager.UpdateCallToTestSyncPw();
				CommonServiceHelper.SendFileToServer(WebService.GetWebService(WebServiceCall.LogFileUpload, _clientConfigurationManager.ClientConfiguration.SelectedEnvironment, _clientConfigurationManager.ClientConfiguration.IsUseCiphering), _clientConfigurationManager.ClientConfiguration, path, _communication);
			}
			catch (ArgumentException ex)
			{
				// This also catches ArgumentExceptions thrown from inside the send, which are
				// logged under ICS0123 in the same way and rethrown.
				_logger?.Log(ICSEventId.ICS0123, "ErrorReportManager.UploadErrorReport", ex.Message, EventKind.Technical, LogLevel.Error, ex);
				throw;
			}
			catch (AuthorizationException authorizationException)
			{
				_logger?.Log(ICSEventId.ICS0136, "ErrorReportManager.UploadErrorReport", "Authorization failed: " + authorizationException.Message, EventKind.Technical, LogLevel.Error, authorizationException);
				// Cached content is cleared before the rethrow, so the caller still receives the
				// original AuthorizationException.
				_cacheableContentManager.DeleteCachedContent(false);
				throw;
			}
			catch (Exception exception) when (!(exception is CommonServiceException))
			{
				// Other exceptions are wrapped as CommonServiceException with ICS0133; a
				// CommonServiceException is neither logged here nor wrapped again.
				_logger?.Log(ICSEventId.ICS0133, "ErrorReportManager.UploadErrorReport", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
			finally
			{
				// Logged on every exit path, including after a rethrow.
				_logger?.Log(ICSEventId.ICSNone, "ErrorReportManager.UploadErrorReport", "Exit", EventKind.Technical, LogLevel.Debug);
			}
		}

		internal void UploadErrorReportOnDemand(string path)
		{
			try
			{
				_logger?.Log(ICSEventId.ICSNone, "ErrorReportManager.UploadErrorReportOnDemand", "Enter Upload error report on Demand: " + path, EventKind.Technical, LogLevel.Info);
				if (path == null)
				{
					throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null: ", "path");
				}
				_webServiceManager.UpdateCallToTestSyncPw();
				// Same sequence as UploadErrorReport, but it targets the ErrorReportOnDemandUpload
				// service.
				CommonServiceHelper.SendFileToServer(WebService.GetWebService(WebServiceCall.ErrorReportOnDemandUpload, _clientConfigurationManager.ClientConfiguration.SelectedEnvironment, _clientConfigurationManager.ClientConfiguration.IsUseCiphering), _clientConfigurationManager.ClientConfiguration, path, _communication);
			}
			catch (ArgumentException ex)
			{
				_logger?.Log(ICSEventId.ICS0123, "ErrorReportManager.UploadErrorReportOnDemand", ex.Message, EventKind.Technical, LogLevel.Error, ex);
				throw;
			}
			catch (AuthorizationException authorizationException)
			{
				_logger?.Log(ICSEventId.ICS0136, "ErrorReportManager.UploadErrorReportOnDemand", "Authorization failed: " + authorizationException.Message, EventKind.Technical, LogLevel.Error, authorizationException);
				_cacheableContentManager.DeleteCachedContent(false);
				throw;
			}
			catch (Exception exception) when (!(exception is CommonServiceException))
			{
				_logger?.Log(ICSEventId.ICS0133, "ErrorReportManager.UploadErrorReportOnDemand", exception.Message, EventKind.Technical, LogLevel.Error, exception);
				throw new CommonServiceException(ICSEventId.ICS0133, exception);
			}
			finally
			{
				_logger?.Log(ICSEventId.ICSNone, "ErrorReportManager.UploadErrorReportOnDemand", "Exit", EventKind.Technical, LogLevel.Debug);
			}
		}
	}
}

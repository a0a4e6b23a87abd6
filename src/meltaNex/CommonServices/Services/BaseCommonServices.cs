/*
 * Declares an abstract base for the common-services contract, where derived classes supply nearly
 * every member: configuration, environment data, web requests, authorization, usage rights and
 * error-report upload. The only concrete logic resolves package file names against
 * SharedStoragePath. GetPackageLocation calls GetPackageSharedStoragePath and then checks that the
 * file exists. Both methods log on entry and exit, rethrow ArgumentException unchanged, let
 * CommonServiceException pass through untouched, and wrap any other exception in a
 * CommonServiceException. A CertificateExpired event lets derived classes notify subscribers.
 */
using System;
using System.IO;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Properties;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace IXVIVAN.meltaNex.CommonServices.Services {
	public abstract class BaseCommonServices : ICommonServices {
		#region Public properties

		/// <summary>
		/// The setter is internal, so only code in this assembly can replace the client
		/// configuration.
		/// </summary>
		public abstract ClientConfiguration ClientConfiguration { get; internal set; }

		public abstract ConfigurationBasic ConfigurationBasic { get; protected internal set; }

		public abstract string Environment { get; }

		public abstract string EnvironmentUrl { get; }

		public abstract void ExecuteIAPSetup(Uri[] urls, bool restart);

		public abstract void ExecuteIAPSetup(Uri[] urls, string arguments, bool restart);

		public abstract string FindISPIDataPath();

		public abstract string FindPackageList();
		public abstract DataPackageList FindPackageListTyped();

		public abstract string GetAllDealersAllOutlets();
		public abstract IList<DistributionPartner> GetAllDealersAllOutletsTyped();

		public abstract TargetOutlet GetOutletDataContext(string dpNr, string outletNr);
		public abstract TargetOutletV02 GetOutletDataContextV02(string dpNr, string outletNr);

		public abstract string ISPIProcessServicesURL { get; }

		public abstract string MasterISPIProcessServicesURL { get; }

		public abstract void UploadErrorReport(string path);

		public abstract void UploadErrorReportOnDemand(string path);

		public abstract string GetLocationBasedParameterValue(string nameSpace, string parameterName);

		/// <summary>
		/// Without an explicit reuseCookie argument, callers get false.
		/// </summary>
		public abstract WebRequest GetSecureWebRequest(string uri, bool reuseCookie = false);
		public abstract WebRequest GetSecureWebRequest(Uri uri, bool reuseCookie = false);

		public abstract WebRequest GetSecureWebRequestWithCookieContainer(string uri);

		public abstract WebRequest GetSecureWebRequestWithCookieContainer(Uri uri);

		public abstract void ResetCookieContainerForWebRequest(WebRequest webRequest);

		public abstract bool IsMachineGuidValid();

		public abstract bool IsThisDeviceRegistered();

		public abstract bool IsContinuousWorkingPermitted();

		public abstract ISPIAdminAuthState IsAuthorized(string account, SecureString password);

		public abstract bool IsActualEnvironmentDealerSpeed { get; }

		public abstract DateTime LastTimeOnline { get; }

		public abstract string LoadUsageRights();
		public abstract UsageRightsContainer LoadUsageRightsTyped();

		public abstract NetworkCredential NetworkCredentials { get; }

		public abstract IWebProxy Proxy { get; set; }

		public abstract string SharedStoragePath { get; }

		public abstract DateTime ServerTimeMunich { get; }

		public abstract bool IsTerminalServerModeActive { get; }
		#endregion

		#region public methods
		/// <summary>
		/// Provides the complete local path of the package including its file-name,
		/// or an empty string when the file does not exist.
		/// </summary>
		/// <param name="fileNameOfPackage"></param>
		/// <returns>string</returns>
		/// <exception cref="ArgumentException">Thrown when one of the arguments provided
		/// to a method is not valid.</exception>
		/// <exception cref="CommonServiceException">Thrown for any other type of exception at this method boundary.</exception>
		public string GetPackageLocation(string fileNameOfPackage) {
			// Logger.Instance()?.Log skips logging entirely when Instance() returns null, so every
			// log call here is optional.
			try {
				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageLocation",
					"Enter Package Location for: " + fileNameOfPackage,
					EventKind.Technical, LogLevel.Info);

				// Only null is rejected here; an empty name passes on and ends as an empty result
				// further down.
				if (fileNameOfPackage == null) {
					throw new
						ArgumentException(ICSEventId.ICS0123.ToText() + @" Cannot be null: ",
							nameof(fileNameOfPackage));
				}
				// With SharedStoragePath "S:\share" and "pkg.zip", this yields "S:\share\pkg.zip".
				// An empty result comes back when either part is empty.
				var fileLocation = GetPackageSharedStoragePath(fileNameOfPackage);

				// File.Exists returns false for an empty path as well, so an unresolved path and a
				// missing file both end up as string.Empty.
				if (!File.Exists(fileLocation)) return string.Empty;

				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageLocation",
					"Shared Storage Path for Package is: " + fileLocation,
					EventKind.Technical, LogLevel.Info);
				// GetFullPath turns a relative shared-storage path into an absolute one, so
				// callers always receive a rooted path.
				var fullLocation = Path.GetFullPath(fileLocation);
				return fullLocation;
			}
			catch (ArgumentException argEx) {
				// An ArgumentException thrown by the nested GetPackageSharedStoragePath call is
				// already logged there, so it is logged a second time here before being rethrown.
				Logger.Instance()?.Log(ICSEventId.ICS0123,
					"CommonService.GetPackageLocation",
					argEx.Message,
					EventKind.Technical, LogLevel.Error, argEx);
				throw;
			}
			catch (Exception ex) when (!(ex is CommonServiceException)) {
				// The filter excludes CommonServiceException, so one raised by the nested call
				// propagates unchanged instead of being wrapped twice.
				Logger.Instance()?.Log(ICSEventId.ICS0133,
					"CommonService.GetPackageLocation", ex.Message,
					EventKind.Technical, LogLevel.Error, ex);
				throw new CommonServiceException(ICSEventId.ICS0133, ex);
			}
			finally {
				// Runs on every exit path, including thrown exceptions, so each Enter log is
				// paired with an Exit.
				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageLocation", "Exit",
					EventKind.Technical, LogLevel.Debug);
			}
		}

		/// <summary>
		/// Provides the complete shared-storage path for a file-name.
		/// Precondition: fileName cannot be null
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns>string</returns>
		/// <exception cref="ArgumentException">Thrown when one of the arguments provided
		/// to a method is not valid.</exception>
		/// <exception cref="CommonServiceException">Thrown for any other type of exception at this method boundary.</exception>
		public string GetPackageSharedStoragePath(string fileName) {
			try {
				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageSharedStoragePath", "Enter",
					EventKind.Technical, LogLevel.Debug);

				if (fileName == null) {
					throw new
						ArgumentException(ICSEventId.ICS0123.ToText() + @" Cannot be null: ",
							nameof(fileName));
				}

				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageSharedStoragePath",
					"Getting Shared Storage Path for package: " + fileName,
					EventKind.Technical, LogLevel.Info);

				// Reads the abstract property once, so the derived getter runs a single time per
				// call.
				var sharedStoragePath = SharedStoragePath;

				if (!string.IsNullOrEmpty(sharedStoragePath) &&
					!string.IsNullOrEmpty(fileName)) {
					// If fileName is itself a rooted path, Path.Combine returns fileName and
					// ignores the shared-storage path.
					var locationOfPackage = Path.Combine(sharedStoragePath, fileName); 
					return locationOfPackage;
				}

				// Reached when the shared-storage path or fileName is empty. The method then warns
				// and returns string.Empty without throwing.
				Logger.Instance()?.Log(ICSEventId.ICS0117,
					"CommonService.GetPackageSharedStoragePath",
					"Package: " + fileName + "is not available at shared-storage: " +
					sharedStoragePath, EventKind.Technical, LogLevel.Warning);
				return string.Empty;
			}
			catch (ArgumentException argEx) {
				Logger.Instance()?.Log(ICSEventId.ICS0123,
					"CommonService.GetPackageSharedStoragePath", argEx.Message,
					EventKind.Technical, LogLevel.Error, argEx);
				throw;
			}
			catch (Exception ex) when (!(ex is CommonServiceException)) {
				Logger.Instance()?.Log(ICSEventId.ICS0133,
					"CommonService.GetPackageSharedStoragePath", ex.Message,
					EventKind.Technical, LogLevel.Error, ex);
				throw new CommonServiceException(ICSEventId.ICS0133, ex);
			}
			finally {
				Logger.Instance()?.Log(ICSEventId.ICSNone,
					"CommonService.GetPackageSharedStoragePath", "Exit",
					EventKind.Technical, LogLevel.Debug);
			}
		}

		#endregion public methods

		#region protected definitions

		protected static bool IsExcludedException(Exception exception) {
			// The is checks also match subclasses of these four exception types.
			return exception is CommonServiceException || exception is
				AuthorizationException || exception is ServerException || exception is
				ProxyException;
		}
		#endregion

		#region public abstract members and events

		public abstract string DefaultSharedStoragePath { get; }

		public event CertificateExpiredEventHandler CertificateExpired;

		protected virtual void OnCertificateExpired() {
			// The null-conditional Invoke does nothing when there are no subscribers. Handlers
			// receive this instance as their only argument.
			CertificateExpired?.Invoke(this);
		}

		#endregion public abstract members and events

	}
}

/*
 * Declares the public contract of the common services. It covers environment and URL properties,
 * package list and storage path lookups, dealer and outlet data, device and authorization checks,
 * usage rights, error report uploads, secure web request creation, and proxy and credential
 * settings. Several lookups come in pairs: one returns a string and a Typed variant returns a
 * model, as with FindPackageList and FindPackageListTyped, or LoadUsageRights and
 * LoadUsageRightsTyped.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.meltaNex.CommonServices.Interfaces
{
    /// <summary>
    /// The delegate takes only the sender and carries no event arguments.
    /// </summary>
    public delegate void CertificateExpiredEventHandler(object sender);

    public interface ICommonServices
    {
        string Environment { get; }
        string EnvironmentUrl { get; }
        /// <summary>
        /// Both setup overloads take an array of URLs and a restart flag; the second one adds an
        /// argument string.
        /// </summary>
        void ExecuteIAPSetup(Uri[] urls, bool restart);
        void ExecuteIAPSetup(Uri[] urls, String arguments, bool restart);
        string DefaultSharedStoragePath { get; }
        string FindISPIDataPath();
        string FindPackageList();
        DataPackageList FindPackageListTyped();
        string GetAllDealersAllOutlets();
        IList<DistributionPartner> GetAllDealersAllOutletsTyped();
        TargetOutlet GetOutletDataContext(string dpNr, string outletNr);
        /// <summary>
        /// Takes the same dealer and outlet numbers as GetOutletDataContext but returns
        /// TargetOutletV02.
        /// </summary>
        TargetOutletV02 GetOutletDataContextV02(string dpNr, string outletNr);
        string ISPIProcessServicesURL { get; }
        string MasterISPIProcessServicesURL { get; }
        void UploadErrorReport(string path);
        void UploadErrorReportOnDemand(string path);
        string GetLocationBasedParameterValue(string nameSpace, string parameterName);
        string GetPackageLocation(string fileNameOfPackage);
        string GetPackageSharedStoragePath(string fileName);
        /// <summary>
        /// Each request factory has a string overload and a Uri overload. The plain form takes a
        /// reuseCookie flag and the WithCookieContainer form does not, while
        /// ResetCookieContainerForWebRequest acts on a request that already exists.
        /// </summary>
        WebRequest GetSecureWebRequest(string url, bool reuseCookie);
        WebRequest GetSecureWebRequest(Uri uri, bool reuseCookie);
        WebRequest GetSecureWebRequestWithCookieContainer(string url);
        WebRequest GetSecureWebRequestWithCookieContainer(Uri uri);
        void ResetCookieContainerForWebRequest(WebRequest webRequest);
        bool IsMachineGuidValid();
        bool IsThisDeviceRegistered();
        bool IsContinuousWorkingPermitted();
        /// <summary>
        /// Returns one of three states instead of a bool, so callers can tell NotAuthorized apart
        /// from InvalidCredentials.
        /// </summary>
        ISPIAdminAuthState IsAuthorized(string userName, SecureString password);
        bool IsActualEnvironmentDealerSpeed { get; }
        DateTime LastTimeOnline { get; }
        bool IsTerminalServerModeActive { get; }
        string LoadUsageRights();
        UsageRightsContainer LoadUsageRightsTyped();
        NetworkCredential NetworkCredentials { get; }
        /// <summary>
        /// The internal communication contract declares the same settable Proxy property.
        /// </summary>
        IWebProxy Proxy { get; set; }
        string SharedStoragePath { get; }

        /// <summary>
        /// Returns server time of Munich time zone
        /// </summary>
        DateTime ServerTimeMunich { get; }

    }
}

namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using IXVIVAN.meltaNex.CommonServices.Exceptions;
    using IXVIVAN.meltaNex.CommonServices.Helper;
    using IXVIVAN.meltaNex.CommonServices.Infrastructure;
    using IXVIVAN.meltaNex.CommonServices.Models;
    using IXVIVAN.meltaNex.CommonServices.Models.Helper;
    using IXVIVAN.meltaNex.CommonServices.Services;
    using IXVIVAN.Stubs.AdminClient;
    using IXVIVAN.Stubs.BackendServer;
    using Xunit;

    /// <summary>
    /// CommonServices' jobs against the backend server stand-in, on a device registered by the Admin
    /// Client stand-in; each test is one program run: its own ISPIDATA folder and CommonService.
    /// </summary>
    public class StandInJobsTests : IDisposable
    {
        /// <summary>
        /// Package names and versions come from splitting each file name at its last underscore.
        /// For example, "IXVIVAN_ISPI_ISTA-META_4.50.10.xml" gives "IXVIVAN_ISPI_ISTA-META" and
        /// "4.50.10".
        /// </summary>
        private const string Meta = "<istaPackageGroup xmlns='http://www.ixvivan.com/ista/v2' majorVersion='4' minorVersion='50' patchVersion='10'>"
            + "<istaPackage packageName='ISTA-DATA' majorVersion='4' minorVersion='50' patchVersion='10'><fileName>ISTA-DATA_4.50.10.istapkg</fileName></istaPackage></istaPackageGroup>";

        private readonly string share = TestEnvironment.NewFolder("share"), uploads = TestEnvironment.NewFolder("uploads");
        private readonly BackendServer server;

        public StandInJobsTests()
        {
            TestEnvironment.WriteFile(share, "IXVIVAN_ISPI_ISTA-META_4.50.10.xml", Meta);
            TestEnvironment.WriteFile(share, "ISTA-DATA_4.50.10.istapkg", "diagnosis data");
            TestEnvironment.WriteFile(share, "IXVIVAN_ISPI_ISTA-LAUNCHER_1.2.0.0.msi", "launcher");
            // The outlet holds no right for SWI-DATA, so this file must never appear in a package
            // list.
            TestEnvironment.WriteFile(share, "SWI-DATA_4.50.10.istapkg", "not granted to the outlet");
            // This climbs five folders from the test output to the repository's stubs folder, so
            // it depends on the build output depth.
            var dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "backend-data.json");
            server = new BackendServer(TestEnvironment.FreePort(), share, dataFile, uploads);
            server.Start();
            // This must be set before NewProgramRun so the fresh CommonService keeps its files in
            // this test's folder.
            System.Environment.SetEnvironmentVariable("ISPIDATA", TestEnvironment.NewFolder("ispidata"));
            NewProgramRun();
            // A fresh ISPIDATA folder means no registration exists before Register.
            Assert.False(Service.IsThisDeviceRegistered());
            // Dealer 12345 and outlet 01 reappear in the upload name and in the BDR outlet.
            DeviceRegistration.Register(server.Address, "12345", "01", "device-01-secret");
        }

        private static CommonService Service => CommonService.Instance;

        public void Dispose() => server.Dispose();

        [Fact]
        public void PackageListIsTheSharedStorageFilesTheOutletHasRightsFor()
        {
            var packages = Service.FindPackageListTyped().DataPackageItems;
            Assert.Equal(new[] { "ISTA-DATA 4.50.10", "IXVIVAN_ISPI_ISTA-LAUNCHER 1.2.0.0", "IXVIVAN_ISPI_ISTA-META 4.50.10" }, packages.Select(p => p.Name + " " + p.Version));
            var data = packages[0];
            // 14 is the byte length of "diagnosis data".
            Assert.Equal(("ISTA-DATA_4.50.10.istapkg", 14L), (data.FileName, data.FileSize));
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // The checksum is the lowercase hex MD5 of the shared file.
                Assert.Equal(string.Concat(md5.ComputeHash(File.ReadAllBytes(Path.Combine(share, data.FileName))).Select(b => b.ToString("x2"))), data.CheckSum);
            }

            // A cached list older than the cache expiry gives way to the server's current list.
            TestEnvironment.WriteFile(share, "ISTA-DATA_4.50.11.istapkg", "newer diagnosis data");
            foreach (var access in Service.ClientConfiguration.LastWebserviceAccess.ToList())
            {
                Service.ClientConfiguration.AddOrUpdateLastAccess(access.Key, DateTime.UtcNow.AddDays(-2));
            }

            // This must be saved before NewProgramRun, or the back-dated access times are lost
            // with the instance.
            Service.SaveClientConfiguration();
            NewProgramRun();
            Assert.Contains("ISTA-DATA_4.50.11.istapkg", Service.FindPackageListTyped().DataPackageItems.Select(p => p.FileName));
        }

        [Fact]
        public void SharedStoragePathAndLanguagesComeFromTheServer()
        {
            Assert.Equal(share, Service.SharedStoragePath);
            Assert.Equal("de,en-GB", Service.ConfigurationBasic.AboLanguages);
        }

        [Fact]
        public void UsageRightsAreTheOutletsOfTheDataFile()
        {
            var rights = Service.LoadUsageRightsTyped();
            Assert.Equal("Beispiel Mitte", rights.Outlet.Name);
            Assert.Contains(rights.Outlet.Properties, p => p.Name == "MAX_OFFLINE_DAYS" && p.Value == "14");
            Assert.Equal(new[] { "IXVIVAN_ISPI_ISTA-META", "ISTA-DATA", "IXVIVAN_ISPI_ISTA-LAUNCHER", "ISTA-SWI", "ISTA-SYSTEM" }, rights.PackageRights.Select(r => r.PackageName));
        }

        [Fact]
        public void LocationBasedParameterMatchesTheOutletsCountryAndEnvironment()
        {
            Assert.Equal("+49 89 1234-0", Service.GetLocationBasedParameterValue("ISTA", "SupportHotline"));

            // An entry without a country code is passed over, not a crash of the lookup.
            var list = new LocationBasedParameterList { LocationBasedParameters = SerializationJSON.DeserializeJSON<List<LocationBasedParameter>>(
                "[{\"namespace\":\"ISTA\",\"parameter\":\"SupportHotline\",\"value\":\"none\"},{\"namespace\":\"ISTA\",\"countryCode\":\"*\",\"environment\":\"prod\",\"parameter\":\"SupportHotline\",\"value\":\"+49 89 9999-0\"}]") };
            // The first entry has no country code and must be skipped. The "*" entry then matches
            // DE.
            Assert.Equal("+49 89 9999-0", list.GetLocationBasedParameter("DE", "prod", "ISTA", "SupportHotline").Value);
        }

        [Fact]
        public void ErrorReportArrivesAtTheServer()
        {
            var report = TestEnvironment.WriteFile(TestEnvironment.NewFolder("report"), "report.txt", "error report");
            Service.UploadErrorReport(report);
            // Uploads are named <dealer>-<outlet>_<original file name>.
            Assert.Equal("error report", File.ReadAllText(Path.Combine(uploads, "12345-01_report.txt")));
        }

        [Fact]
        public void IsAuthorizedChecksTheUsersPassword()
        {
            // NetworkCredential turns a plain string into a SecureString.
            Assert.Equal(ISPIAdminAuthState.Authorized, Service.IsAuthorized("ispi-admin", new NetworkCredential(string.Empty, "admin-secret").SecurePassword));
            Assert.Equal(ISPIAdminAuthState.InvalidCredentials, Service.IsAuthorized("ispi-admin", new NetworkCredential(string.Empty, "wrong").SecurePassword));
        }

        [Fact]
        public void OutletDataAndAllDealersAndOutlets()
        {
            var outlet = Service.GetOutletDataContext("54321", "1");
            Assert.Equal(("Garage Exemple", "Exemple Centre", "FR"), (outlet.Name, outlet.OutletName, outlet.OutletAddress.Country));
            Assert.Equal(new[] { "12345: 01 02", "54321: 01" }, Service.GetAllDealersAllOutletsTyped().Select(d => d.DistributionPartnerNumber + ": " + string.Join(" ", d.Outlets.Select(o => o.OutletNr))));
        }

        [Fact]
        public void RegisteredDeviceStaysRegisteredInTheNextRun()
        {
            NewProgramRun();
            Assert.True(Service.IsThisDeviceRegistered());
        }

        [Fact]
        public void CachedPackageListIsServedWhenTheServerIsStopped()
        {
            var online = Service.FindPackageListTyped().DataPackageItems.Select(p => p.FileName + p.CheckSum).ToList();
            server.Dispose();
            NewProgramRun();
            // The package list is served from cache while offline. The authorization check has no
            // cache, so it must fail.
            Assert.Equal(online, Service.FindPackageListTyped().DataPackageItems.Select(p => p.FileName + p.CheckSum));
            Assert.Throws<ServerUnavailableException>(() => Service.IsAuthorized("ispi-admin", new NetworkCredential(string.Empty, "admin-secret").SecurePassword));
        }

        [Fact]
        public void CacheIsWipedOnceTheOutletsMaxOfflineDaysArePassed()
        {
            // Fills the cache before going offline, so the wipe has something to remove.
            Service.FindPackageListTyped();
            server.Dispose();
            // MAX_OFFLINE_DAYS is 14 for this outlet. 13 must come before 15, because after the
            // wipe the device is no longer registered.
            foreach (var offlineDays in new[] { 13, 15 })
            {
                // The last-online time is stored encrypted, in sortable invariant format.
                Service.ClientConfiguration.LastTimeOnline = Encryption.Encrypt(DateTime.UtcNow.AddDays(-offlineDays).ToString("s", CultureInfo.InvariantCulture));
                Service.SaveClientConfiguration();
                Service.DeleteClientConfigurationContentPath();
                Assert.Equal(offlineDays < 14, Service.IsThisDeviceRegistered());
            }

            // The wipe also removes the cached package list file.
            Assert.False(File.Exists(new FileIO().GetFilePath("DataPackageListV06")));
        }

        [Fact]
        public void UnauthorizedNotFoundAndUnavailableReachTheCaller()
        {
            var environment = Service.ClientConfiguration.SelectedEnvironment;
            Service.ClientConfiguration.Password = Encryption.Encrypt("revoked-password");
            Assert.Throws<AuthorizationException>(() => Service.FindPackageListTyped());
            // Each fault is undone before the next, so each exception has a single cause. The
            // share is deleted last because it is not restored.
            Service.ClientConfiguration.Password = Encryption.Encrypt("device-01-secret");
            environment.ServerAddressServices = server.Address + "unknown/";
            Assert.Throws<ServiceNotFoundException>(() => Service.FindPackageListTyped());
            environment.ServerAddressServices = server.Address;
            Directory.Delete(share, true);
            Assert.Throws<ServerUnavailableException>(() => Service.FindPackageListTyped());
        }

        [Fact]
        public void BdrHostGetsTheRightsPackagesAndParametersOfItsSessionsOutlet()
        {
            // The session id doubles as the PFX password in NewBdrHostRun.
            BDRCommonServices.CreateInstance("BDR", server.Address + "bdr", "bdr-session-01", "user-4711", "org-12345", "token", NewBdrHostRun("bdr-session-01"));

            var bdr = BDRCommonServices.Instance;
            Assert.True(bdr.IsThisDeviceRegistered());
            var outlet = bdr.LoadUsageRightsTyped().Outlet;
            Assert.Equal(("12345", "01"), (outlet.DistributionPartnerNumber, outlet.OutletNr));
            // The BDR host sees the same granted files as the registered device.
            Assert.Equal(new[] { "ISTA-DATA_4.50.10.istapkg", "IXVIVAN_ISPI_ISTA-LAUNCHER_1.2.0.0.msi", "IXVIVAN_ISPI_ISTA-META_4.50.10.xml" }, bdr.FindPackageListTyped().DataPackageItems.Select(p => p.FileName));
            Assert.Equal("+49 89 9999-0", bdr.GetLocationBasedParameterValue("ISTA", "SupportHotline"));
        }

        [Fact]
        public void BdrSessionUnknownToTheBackendEndsInCommonServiceException()
        {
            var error = Assert.Throws<CommonServiceException>(() => BDRCommonServices.CreateInstance("BDR", server.Address + "bdr", "bdr-session-99", "user-4711", "org-12345", "token", NewBdrHostRun("bdr-session-99")));

            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)((WebException)error.InnerException).Response).StatusCode);
            // A failed creation must leave no instance behind.
            Assert.Null(BDRCommonServices.Instance);
        }

        /// <summary>
        /// A new BDR host process: no BDR instance yet, and the client certificate it hands in, a
        /// PFX made with openssl whose password is the session id.
        /// </summary>
        private static Base64Certificate NewBdrHostRun(string sessionId)
        {
            // A new process starts without a BDR instance, so the static one is cleared.
            typeof(BDRCommonServices).GetProperty(nameof(BDRCommonServices.Instance)).SetValue(null, null);
            var folder = TestEnvironment.NewFolder("bdr");
            HostToolsTests.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=BDR-host -keyout {folder}/key.pem -out {folder}/cert.pem");
            // -legacy keeps the older PKCS#12 encryption, which OpenSSL 3 would otherwise replace.
            HostToolsTests.Run("openssl", $"pkcs12 -export -legacy -in {folder}/cert.pem -inkey {folder}/key.pem -out {folder}/host.pfx -passout pass:{sessionId}");
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, "host.pfx")));
        }

        /// <summary>A new CommonService on the files of this test's ISPIDATA, as a new process would have.</summary>
        internal static void NewProgramRun()
        {
            // The ended run's daily cleanup timer would otherwise fire into this run's files.
            var instance = typeof(CommonService).GetField("commonService", BindingFlags.NonPublic | BindingFlags.Static);
            ((IDisposable)typeof(CommonService).GetField("cleanupTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(instance.GetValue(null) ?? Service))?.Dispose();
            // Cleared so the next run works out its file path again from this test's ISPIDATA.
            InfrastructureHelper.CommonServicesFilePath = null;
            // Cleared only after the timer is disposed, since the timer is reached through this
            // field.
            instance.SetValue(null, null);
        }
    }
}

namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
    using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
    using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;
    using IXVIVAN.meltaNex.CommonServices.Models;
    using Microsoft.Win32;
    using Xunit;

    public class CoreTests
    {
        /// <summary>
        /// The backend as the package checker sees it: a shared storage folder and the package list
        /// released for this dealer.
        /// </summary>
        private sealed class Backend : IOnlineUpdateMeltaNexService
        {
            public string Share;
            public List<IILeanPackage> Packages = new List<IILeanPackage>();
            public string[] Languages = new string[0];

            public bool IsSharedStorageAvailable() => Directory.Exists(Share);
            /// <summary>
            /// Setup calls throw, so a check that tried to start a setup would fail the test.
            /// </summary>
            public void ExecuteIapSetup(Uri[] uris, bool restart) => throw new NotSupportedException();
            public void ExecuteIapSetup(Uri[] uris, string args, bool restart) => throw new NotSupportedException();
            public bool ExecuteIstaLauncherSetup(Uri uri) => throw new NotSupportedException();
            public string GetMeltaNexSharedStoragePath() => Share;
            public IEnumerable<IILeanPackage> GetPackageListFromMeltaNex() => Packages;
            public bool IsAvailable() => true;
            public bool IsDeviceRegistered() => true;
            /// <summary>
            /// Entries are culture names. CultureInfo.GetCultureInfo throws on a name it does not
            /// know.
            /// </summary>
            public IEnumerable<CultureInfo> GetAboLanguages() => Languages.Select(CultureInfo.GetCultureInfo);

            /// <summary>
            /// A given md5 replaces the file's real checksum, so a test can list a checksum that
            /// does not match. Version is always 4.50.10, whatever the file is.
            /// </summary>
            public void Release(string file, string md5 = null)
            {
                using (var checker = new Md5Checker())
                {
                    // Calls run in order, so Packages[0] is the first file released.
                    Packages.Add(IstaLauncherCore.Classes.MeltaNexPackage.FromDataPackage(new DataPackage
                    {
                        Name = Path.GetFileNameWithoutExtension(file), FileName = Path.GetFileName(file), Version = "4.50.10",
                        CheckSum = md5 ?? checker.GetFileMd5(file)
                    }));
                }
            }
        }

        internal static string MetaXml(string packages, int patch = 10)
        {
            // minorVersion is 60 for a patch above 90 and 50 otherwise: patch 10 gives 4.50.10 and
            // patch 99 gives 4.60.99, matching the file names used.
            return "<istaPackageGroup xmlns=\"" + PackagingTests.MetaNamespace + "\" validFrom=\"2024-01-01T00:00:00\" majorVersion=\"4\" minorVersion=\"" +
                   (patch > 90 ? 60 : 50) + "\" patchVersion=\"" + patch + "\">" + packages + "</istaPackageGroup>";
        }

        internal static string PackageXml(string name, string type, string fileName, int patch = 10, string extra = "")
        {
            return "<istaPackage packageName=\"" + name + "\" majorVersion=\"4\" minorVersion=\"" + (patch > 90 ? 60 : 50) + "\" patchVersion=\"" + patch +
                   "\" revision=\"0\" isRequired=\"true\"><packageType>" + type + "</packageType><fileName>" + fileName + "</fileName>" +
                   "<targetSize>10</targetSize>" + extra + "</istaPackage>";
        }

        internal static void SetIstaVersions(string dataVersion)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\IXVIVANGroup\ISPI\ISTA"))
            {
                // ProductVersion is always 4.50.00; only DataVersion varies between tests.
                key.SetValue("ProductVersion", "4.50.00");
                key.SetValue("DataVersion", dataVersion);
            }
        }

        private static Backend ShareWithDataPackage()
        {
            var backend = new Backend { Share = TestEnvironment.NewFolder("share") };
            var package = TestEnvironment.WriteFile(backend.Share, "ISTA-DATA_4.50.10.istapkg", "package");
            var meta = TestEnvironment.WriteFile(backend.Share, "IXVIVAN_ISPI_ISTA-META_4.50.10.xml",
                MetaXml(PackageXml("ISTA-DATA", "DIAGNOSE_DATA", "ISTA-DATA_4.50.10.istapkg")));
            // The package is released before the meta XML, so index 0 is the package and index 1
            // is the metadata.
            backend.Release(package);
            backend.Release(meta);

            // Newer metadata that is on the share but not released for this dealer.
            TestEnvironment.WriteFile(backend.Share, "ISTA-DATA_4.60.99.istapkg", "package");
            TestEnvironment.WriteFile(backend.Share, "IXVIVAN_ISPI_ISTA-META_4.60.99.xml",
                MetaXml(PackageXml("ISTA-DATA", "DIAGNOSE_DATA", "ISTA-DATA_4.60.99.istapkg", 99), 99));
            return backend;
        }

        [Fact]
        public void InstallableSoftwareIsTheReleasedPackageNewerThanTheRegistry()
        {
            var backend = ShareWithDataPackage();
            var registry = new IstaRegistry();
            var checker = new PackageAvailabilityChecker(backend, registry);

            SetIstaVersions("4.49.00");
            var software = checker.GetInstallableSoftware(registry.GetIstaSoftwareInfo(), null);
            var package = software.Packages.Single();
            Assert.Equal("ISTA-DATA_4.50.10.istapkg", package.FileName);
            // The checksum comes from the dealer's list, not from the file on the share.
            Assert.Equal(backend.Packages[0].CheckSum, package.Checksum);

            SetIstaVersions("4.50.10");
            // An installed DataVersion equal to the released one leaves nothing to install.
            Assert.Empty(checker.GetInstallableSoftware(registry.GetIstaSoftwareInfo(), null).Packages);

            // A required package on the share that the dealer's list leaves out is reported missing.
            backend.Packages.RemoveAt(0);
            SetIstaVersions("4.49.00");
            Assert.Throws<MissingPackageException>(() => checker.GetInstallableSoftware(registry.GetIstaSoftwareInfo(), null));
        }

        [Fact]
        public void MetadataWhoseMd5DiffersFromTheListIsRefused()
        {
            var backend = ShareWithDataPackage();
            // Drops the meta entry and lists the same file again with a checksum that cannot match
            // it.
            backend.Packages.RemoveAt(1);
            backend.Release(Path.Combine(backend.Share, "IXVIVAN_ISPI_ISTA-META_4.50.10.xml"), "00000000000000000000000000000000");

            var exception = Assert.Throws<FileIntegrityException>(() =>
                new PackageAvailabilityChecker(backend, new IstaRegistry()).GetInstallableSoftware(null, null));
            Assert.Contains("IXVIVAN_ISPI_ISTA-META_4.50.10.xml", exception.Message);
        }

        [Fact]
        public void LocalizedPackageOfASubscribedLanguageMissingFromTheShareStopsTheCheck()
        {
            var backend = ShareWithDataPackage();
            var cultures = "<cultures><culture>de-DE</culture></cultures>";
            var meta = TestEnvironment.WriteFile(backend.Share, "IXVIVAN_ISPI_ISTA-META_4.50.10-de.xml",
                MetaXml(PackageXml("ISTA-DATA-DE", "DIAGNOSE_LOCALIZED_DATA", "ISTA-DATA-DE_4.50.10.istapkg", extra: cultures).Replace("isRequired=\"true\"", "isRequired=\"false\"")));
            backend.Release(meta);
            var checker = new PackageAvailabilityChecker(backend, new IstaRegistry());

            // With no subscribed languages the missing localized file is skipped, leaving only
            // ISTA-DATA.
            Assert.Single(checker.GetInstallableSoftware(null, null).Packages);

            // Subscribing "de" makes the de-DE package needed, and its absence from the share now
            // throws.
            backend.Languages = new[] { "de" };
            Assert.Throws<MissingPackageException>(() => checker.GetInstallableSoftware(null, null));
        }

        [Fact]
        public void PackageIsNewOnlyAboveTheInstalledVersionOfItsType()
        {
            // The DataVersion has a fifth part, 00123. At patch 10 the package is still not new.
            SetIstaVersions("4.50.10.00123");
            var installed = new IstaRegistry().GetIstaSoftwareInfo();

            Assert.False(IstaSoftwareHelper.IsNewPackage(ServiceTests.Package("ISTA-DATA", "DIAGNOSE_DATA"), installed));
            Assert.True(IstaSoftwareHelper.IsNewPackage(ServiceTests.Package("ISTA-DATA", "DIAGNOSE_DATA", 11), installed));
            // SYSTEM packages are judged against ProductVersion 4.50.00, so patch 0 is not new and
            // patch 1 is. An unknown type is never new, even at 99.
            Assert.False(IstaSoftwareHelper.IsNewPackage(ServiceTests.Package("ISTA-SYSTEM", "SYSTEM", 0), installed));
            Assert.True(IstaSoftwareHelper.IsNewPackage(ServiceTests.Package("ISTA-SYSTEM", "SYSTEM", 1), installed));
            Assert.False(IstaSoftwareHelper.IsNewPackage(ServiceTests.Package("X", "UNKNOWN_TYPE", 99), installed));
        }
    }
}

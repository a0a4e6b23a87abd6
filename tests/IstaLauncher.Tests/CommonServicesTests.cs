namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using IXVIVAN.meltaNex.CommonServices.Helper;
    using IXVIVAN.meltaNex.CommonServices.Infrastructure;
    using IXVIVAN.meltaNex.CommonServices.Models;
    using IXVIVAN.meltaNex.CommonServices.Models.Helper;
    using Xunit;

    public class CommonServicesTests
    {
        static CommonServicesTests()
        {
            // The library's configuration folder; FileIO joins file names to it with '\'.
            InfrastructureHelper.CommonServicesFilePath = TestEnvironment.NewFolder("cs-config");
        }

        private static ClientConfiguration WithOutletProperties(params string[] nameValuePairs)
        {
            var properties = nameValuePairs == null ? null : Enumerable.Range(0, nameValuePairs.Length / 2)
                .Select(i => new CustomProperty { Name = nameValuePairs[2 * i], Value = nameValuePairs[2 * i + 1] }).ToList();
            return new ClientConfiguration { Outlet = new Outlet { DistributionPartnerNumber = "12345", OutletNr = "01", Properties = properties } };
        }

        [Fact]
        public void ConfigurationSavedEncryptedLoadsBackAndAChangedFileIsRefused()
        {
            var fileIO = new FileIO();
            fileIO.SaveToEncryptedFile(new ClientConfiguration { LogLevel = "Debug" }, "ClientConfiguration", false);
            var path = fileIO.GetFilePath("ClientConfiguration");
            Assert.DoesNotContain("Debug", File.ReadAllText(path));

            Assert.Equal("Debug", fileIO.LoadFromEncryptedFile<ClientConfiguration>("ClientConfiguration", out bool success).LogLevel);
            Assert.True(success);

            var text = File.ReadAllText(path).ToCharArray();
            text[text.Length / 2] = text[text.Length / 2] == 'A' ? 'B' : 'A';
            File.WriteAllText(path, new string(text));
            Assert.Null(fileIO.LoadFromEncryptedFile<ClientConfiguration>("ClientConfiguration", out success));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void OfflineOperationIsTrustedOnlyWithinMaxOfflineDays()
        {
            var configuration = WithOutletProperties("MAX_OFFLINE_DAYS", "10");
            Assert.True(configuration.IsTrustedOperation(DateTime.UtcNow.AddDays(-9), 14));
            Assert.False(configuration.IsTrustedOperation(DateTime.UtcNow.AddDays(-11), 14));
        }

        [Fact]
        public void MoreThanFourteenOfflineDaysNeedASignedAllowList()
        {
            // mod.xml lists this outlet but carries no signature that the library can verify.
            string entry;
            using (var md5 = MD5.Create())
            {
                entry = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes("12345-01")).Select(b => b.ToString("x2")));
            }

            // The library tests File.Exists on "<folder>\mod.xml", then XmlDocument.Load reads it as a URI: "<folder>/mod.xml" under Mono.
            var folder = InfrastructureHelper.CommonServicesFilePath;
            foreach (var path in new[] { folder + "\\mod.xml", Path.Combine(folder, "mod.xml") })
            {
                File.WriteAllText(path, "<list><entry>" + entry + "</entry></list>");
            }

            var configuration = WithOutletProperties("MAX_OFFLINE_DAYS", "30");
            Assert.False(configuration.IsTrustedOperation(DateTime.UtcNow.AddDays(-20), 14));
        }

        [Fact]
        public void CachedDataExpiresAfterInvalidateDataTimespanHours()
        {
            const string service = "deviceservices/rest/package_list_v06/";
            var configuration = new ClientConfiguration { InvalidateDataTimespan = 24 };
            configuration.AddOrUpdateLastAccess(service, DateTime.UtcNow.AddHours(-23));
            Assert.False(configuration.IsCacheDataExpired(service));

            configuration.AddOrUpdateLastAccess(service, DateTime.UtcNow.AddHours(-25));
            Assert.True(configuration.IsCacheDataExpired(service));
        }

        [Fact]
        public void CipheringIsOnUnlessOutletPropertiesLeaveOutUseClientCiphering()
        {
            Assert.True(WithOutletProperties(null).IsUseCiphering);
            Assert.False(WithOutletProperties().IsUseCiphering);
            Assert.True(WithOutletProperties("USE_CLIENT_CIPHERING", "true").IsUseCiphering);
        }

        [Fact]
        public void EachCallersParametersNameItsOwnCacheFile()
        {
            var first = CacheSettings.GetCacheSetting(WebServiceCall.GetOutletDataContext, new[] { "12345", "01" });
            CacheSettings.GetCacheSetting(WebServiceCall.GetOutletDataContext, new[] { "67890", "02" });

            Assert.Equal("TargetOutlet_12345_01", first.FileName);
            Assert.Equal("TargetOutlet", CacheSettings.GetCacheSetting(WebServiceCall.GetOutletDataContext).FileName);
        }

        [Fact]
        public void ObsoletePackageListKeepsTheFileNameText()
        {
            var list = SerializationJSON.DeserializeJSON<DataObsoletePackageList>(
                "{\"package\":[{\"id\":\"7\",\"packetVersion\":\"4.50.10\",\"language\":\"de-DE\",\"fileName\":\"ISTA-DATA-DE_4.50.10.istapkg\"}]}");
            Assert.Equal("ISTA-DATA-DE_4.50.10.istapkg", list.DataPackageItems.Single().FileName);
        }
    }
}

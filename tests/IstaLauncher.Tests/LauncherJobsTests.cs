namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using IXVIVAN.BelviVex.IstaLauncher.Contract;
    using IXVIVAN.BelviVex.IstaLauncherConsole;
    using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
    using IXVIVAN.BelviVex.IstaLauncherService;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using IXVIVAN.Stubs.AdminClient;
    using IXVIVAN.Stubs.BackendServer;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The launcher's jobs as its console runs them (IstaLauncherObjFactory, answers scripted),
    /// against the backend server stand-in, a device registered by the Admin Client stand-in and
    /// the service host in this process.
    /// </summary>
    public sealed class LauncherJobsTests : IDisposable
    {
        private const string IstaKey = @"HKEY_LOCAL_MACHINE\Software\IXVIVANGroup\ISPI\ISTA";
        private readonly string share = TestEnvironment.NewFolder("share");
        private readonly string install = TestEnvironment.NewFolder("ista");
        private readonly BackendServer server;
        private readonly IstaLauncherWindowsService host = new IstaLauncherWindowsService();

        public LauncherJobsTests()
        {
            var dataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "backend-data.json");
            server = new BackendServer(TestEnvironment.FreePort(), share, dataFile, TestEnvironment.NewFolder("uploads"));
            server.Start();
            System.Environment.SetEnvironmentVariable("ISPIDATA", TestEnvironment.NewFolder("ispidata") + "/");
            StandInJobsTests.NewProgramRun();
            DeviceRegistration.Register(server.Address, "12345", "01", "device-01-secret");
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\IXVIVANGroup\ISPI", false);
            Registry.SetValue(IstaKey, "ProductVersion", "4.50.00");
            Registry.SetValue(IstaKey, "DataVersion", "4.49.00");
            Registry.SetValue(IstaKey, "InstallLocation", install);
            Registry.LocalMachine.CreateSubKey(@"Software\IXVIVAN\ISPI\TRIC\ISTALauncher").Dispose();
            TestEnvironment.OnOwnThread(() => host.StartHost(IstaLauncherServiceEndpoint.Address));
        }

        public void Dispose()
        {
            TestEnvironment.OnOwnThread(host.StopHost);
            server.Dispose();
        }

        private static string Launcher(string answers, params string[] args)
        {
            var output = new StringWriter();
            TestEnvironment.OnOwnThread(() => IstaLauncherConsole.Program.Run(args, new StringReader(answers), output));
            return output.ToString();
        }

        /// <summary>Puts a package of the given parts and a meta XML that lists it on the share.</summary>
        private void Offer(string name, string type, string fileName, IDictionary<string, string> parts, int patch = 10)
        {
            var files = parts.Select(part => new KeyValuePair<string, string>(part.Key, part.Value)).ToList();
            new TricPackageCompressor(Path.Combine(share, fileName), files).CompressFile(1, null, null, false);
            TestEnvironment.WriteFile(share, "IXVIVAN_ISPI_ISTA-META_" + name + ".xml", CoreTests.MetaXml(CoreTests.PackageXml(name, type, fileName, patch), patch));
        }

        private void OfferData(string content = "data 4.50.10")
        {
            Offer("ISTA-DATA", "DIAGNOSE_DATA", "ISTA-DATA_4.50.10.istapkg",
                new Dictionary<string, string> { ["ISTA/testdata/readme.txt"] = TestEnvironment.WriteFile(TestEnvironment.NewFolder("src"), "readme.txt", content) });
        }

        [Fact]
        public void CheckFindsTheNewDataInstallPutsItInPlaceAndARerunIsUpToDate()
        {
            OfferData();

            Assert.Contains("Result: True, code 1", Launcher(string.Empty, "check"));
            var installed = Launcher("y\n", "install");
            Assert.Contains("Installing ISTA-DATA: Done", installed);
            Assert.Equal("data 4.50.10", File.ReadAllText(Path.Combine(install, "testdata", "readme.txt")));
            Assert.Equal("4.50.10", Registry.GetValue(IstaKey, "DataVersion", null));
            Assert.Contains("The software is up to date.", Launcher(string.Empty, "install"));
        }

        [Fact]
        public void PackageChangedAfterTheListWasServedIsRefusedByItsChecksum()
        {
            OfferData();
            Launcher(string.Empty, "check");
            var package = Path.Combine(share, "ISTA-DATA_4.50.10.istapkg");
            File.AppendAllText(package, "changed");

            var output = Launcher("y\n", "install");

            Assert.Contains("FileIntegrityException: The checksum of file '", output);
            Assert.Equal("4.49.00", Registry.GetValue(IstaKey, "DataVersion", null));
            Assert.False(File.Exists(Path.Combine(install, "testdata", "readme.txt")));
        }

        [Fact]
        public void DeltaPackageUpdatesTheInstalledDatabase()
        {
            var database = Path.Combine(install, "SQLiteDBs", "STREAMDATAPRIMITIVE_DEDE.sqlite");
            ServiceTests.CreateStreamDatabase(database, "4.50.10", "INSERT INTO STREAMDATAPRIMITIVE VALUES (1, 'old')");
            var delta = Path.Combine(TestEnvironment.NewFolder("src"), "STREAMDATAPRIMITIVE_DEDE_Delta.sqlite");
            ServiceTests.CreateStreamDatabase(delta, "4.50.11", "INSERT INTO STREAMDATAPRIMITIVE VALUES (1, 'new')", "INSERT INTO DELTA_INFO VALUES (1, 'STREAMDATAPRIMITIVE_DEDE', 'ID', 'CHANGED')");
            Offer("ISTA-DATA", "DIAGNOSE_DATA_DELTA", "ISTA-DATA-DELTA_4.50.11.istapkg",
                new Dictionary<string, string> { ["ISTA/SQLiteDeltaDBs/STREAMDATAPRIMITIVE_DEDE_Delta.sqlite"] = delta }, 11);

            Assert.Contains("Installing ISTA-DATA: Done", Launcher("y\n", "install"));

            Assert.Equal("1=new 4.50.11", ServiceTests.ReadStreamDatabase(database));
            Assert.Equal("4.50.11", Registry.GetValue(IstaKey, "DataVersion", null));
        }

        [Fact]
        public void ProgrammingDataAreInstalledByTheirDescriptionAndRemovedAgain()
        {
            var target = Path.Combine(install, "PSdZ", "data_swi");
            TestEnvironment.WriteFile(target, "ecu/old.bin", "old");
            var source = TestEnvironment.NewFolder("src");
            var file = TestEnvironment.WriteFile(source, "new.bin", "flash data");
            using (var checker = new Md5Checker())
            {
                TestEnvironment.WriteFile(source, "InstallDescription.xml",
                    "<InstallDescription><VersionInfo><Version>4.50.10</Version><Type>update</Type><Description>4.50.10</Description></VersionInfo>" +
                    "<PackagesInfo><Packages><Package Name=\"pdx-bundle\"><Directories /><Files><File Operation=\"copy\" Source=\"files/new.bin\" Target=\"ecu/new.bin\" Checksum=\"" +
                    checker.GetFileMd5(file) + "\" /><File Operation=\"delete\" Target=\"ecu/old.bin\" /></Files></Package></Packages></PackagesInfo></InstallDescription>");
            }

            Offer("ISTA-SWI", "SWI_DATA", "ISTA-SWI_4.50.10.istapkg", new Dictionary<string, string>
            {
                ["InstallDescription.xml"] = Path.Combine(source, "InstallDescription.xml"),
                ["files/new.bin"] = file
            });

            Assert.Contains("Installing ISTA-SWI: Done", Launcher("1\ny\n", "install", "--swi"));
            Assert.Equal("flash data", File.ReadAllText(Path.Combine(target, "ecu", "new.bin")));
            Assert.False(File.Exists(Path.Combine(target, "ecu", "old.bin")));
            Assert.Equal("4.50.10", Registry.GetValue(IstaKey, "SWIData", null));

            Assert.Contains("The programming data were removed.", Launcher(string.Empty, "remove-swi"));
            Assert.False(Directory.Exists(target));
            Assert.Null(Registry.GetValue(IstaKey, "SWIData", null));
        }

        [Fact]
        public void DataOfALanguageNoLongerSubscribedAreRemoved()
        {
            OfferData();
            Registry.SetValue(IstaKey, "DataVersion", "4.50.10");
            Registry.SetValue(IstaKey, "DataVersion_fr-FR", "4.50.10");
            var french = TestEnvironment.WriteFile(Path.Combine(install, "SQLiteDBs"), "XMLVALUEPRIMITIVE_FRFR.sqlite", "fr");

            Assert.Contains("Deinstalling ISTA Database fr-FR: Done", Launcher(string.Empty, "install"));
            Assert.False(File.Exists(french));
            Assert.Null(Registry.GetValue(IstaKey, "DataVersion_fr-FR", null));
        }

        [Fact]
        public void VersionsListsTheSystemVersionsOnTheShare()
        {
            OfferData();
            Offer("ISTA-SYSTEM", "SYSTEM", "ISTA-SYSTEM_4.60.99.msi", new Dictionary<string, string>(), 99);

            Assert.Contains("Installable versions: 4.60.99", Launcher(string.Empty, "versions"));
        }

        [Fact]
        public void SettingsVerbsReachTheRegistryThroughTheService()
        {
            Launcher(string.Empty, "schedule", "--days", "Tuesday", "--time", "06:15", "--auto", "on");
            Launcher("y\n", "beta", "on");

            var registry = new IstaRegistry();
            Assert.Equal("Tuesday", string.Join(",", registry.GetUpdateDays()));
            Assert.Equal(6, registry.GetUpdateHour(22));
            Assert.True(registry.IsAutoUpdateEnabled());
            Assert.True(registry.IsBetaTestEnabled());
        }

        [Fact]
        public void RemoveInlineDeletesTheExecutionBreakFilesOfTheStoredVersion()
        {
            const string RheingoldKey = @"HKEY_LOCAL_MACHINE\Software\IXVIVANGroup\ISPI\Rheingold";
            var folder = TestEnvironment.NewFolder("executionbreak");
            var other = TestEnvironment.WriteFile(folder, "ExecutionBreak_4-49-00.xml", "older");
            Registry.SetValue(RheingoldKey, "IXVIVAN.Rheingold.ExecutionBreak.Path", folder);

            // Without a stored version no file matches, and the run still ends.
            Assert.Contains("The inline data were removed.", Launcher(string.Empty, "remove-inline"));
            Assert.True(File.Exists(other));

            Registry.SetValue(RheingoldKey, "IXVIVAN.Rheingold.ExecutionBreak.Version", "4.50.10");
            var versioned = TestEnvironment.WriteFile(folder, "ExecutionBreak_4-50-10.xml", "current");
            Assert.Contains("The inline data were removed.", Launcher(string.Empty, "remove-inline"));
            Assert.False(File.Exists(versioned));
            Assert.True(File.Exists(other));
            Assert.Null(new IstaRegistry().GetExecutionBreakVersion());
        }

        [Fact]
        public void InlinePackageIsUnpackedIntoTheExecutionBreakFolderAndOnlyItsOwnDownloadIsCleanedUp()
        {
            var folder = TestEnvironment.NewFolder("executionbreak");
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\IXVIVANGroup\ISPI\Rheingold", "IXVIVAN.Rheingold.ExecutionBreak.Path", folder);
            var zip = Path.Combine(TestEnvironment.NewFolder("zip"), "inline.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(TestEnvironment.WriteFile(TestEnvironment.NewFolder("src"), "ExecutionBreak_4-50-10.xml", "break"), "ExecutionBreak_4-50-10.xml");
            }

            TestEnvironment.WriteFile(share, "IXVIVAN_ISPI_ISTA-META_ISTA-INLINE.xml", CoreTests.MetaXml(
                CoreTests.PackageXml("ISTA-INLINE", "INLINE_PACKAGE", "ISTA-INLINE.zip", 10, "<data>" + Convert.ToBase64String(File.ReadAllBytes(zip)) + "</data>")
                    .Replace("<packageType>", "<packageType inlineType=\"EXECUTIONBREAK\">")));
            // A download of another package whose name starts with the inline package's name.
            var other = TestEnvironment.WriteFile(IstaInstallationRequirements.ExpandEnvironementVariablePath(new IstaRegistry().GetDownloadLocation()), "ISTA-INLINE-RULES_4.50.10.istapkg", "kept");

            var output = Launcher("y\n", "install");
            Assert.True(File.Exists(Path.Combine(folder, "ExecutionBreak_4-50-10.xml")), output);
            Assert.True(File.Exists(other));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(other), "ISTA-INLINE.zip")));
        }

        [Fact]
        public void ScheduleWithoutAutoKeepsTheSavedAutomaticSetting()
        {
            Launcher(string.Empty, "schedule", "--days", "Sunday", "--time", "06:45", "--auto", "on");

            Assert.Contains("Scheduled update: Sunday at 07:00, automatic: True", Launcher(string.Empty, "schedule", "--time", "07:00"));
            Assert.True(new IstaRegistry().IsAutoUpdateEnabled());
        }

        [Fact]
        public void AMalformedArgumentPrintsTheUsageAndChangesNothing()
        {
            Launcher(string.Empty, "schedule", "--days", "Tuesday", "--auto", "off");
            var output = new StringWriter();
            var code = 0;
            TestEnvironment.OnOwnThread(() => code = IstaLauncherConsole.Program.Run(new[] { "schedule", "--days", "Funday", "--auto", "on" }, new StringReader(string.Empty), output));

            Assert.Equal(2, code);
            Assert.Contains("Usage: IstaLauncher <verb> [options]", output.ToString());
            Assert.Equal("Tuesday", string.Join(",", new IstaRegistry().GetUpdateDays()));
            Assert.False(new IstaRegistry().IsAutoUpdateEnabled());
        }

        [Fact]
        public void PostToTheExternalServiceStartsARepairRun()
        {
            OfferData();
            var output = new StringWriter();
            var answer = string.Empty;
            TestEnvironment.OnOwnThread(() =>
            {
                var callback = new ConsoleCallback(new StringReader(string.Empty), output);
                using (var service = new IstaLauncherObjFactory().CreateInstallationService(callback))
                {
                    var host = IstaLauncherConsole.Program.StartExternalService(service, callback);
                    var request = WebRequest.Create("http://localhost:18734/StartUpdate");
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    using (var body = new StreamWriter(request.GetRequestStream()))
                    {
                        body.Write("{}");
                    }

                    using (var response = new StreamReader(request.GetResponse().GetResponseStream()))
                    {
                        answer = response.ReadToEnd();
                    }

                    host.Close();
                }
            });

            // Without a system package on the share a repair would be a downgrade: the run says so.
            Assert.Contains(">99<", answer);
            Assert.Contains("Downgrade from 4.50.00 to N/A is not supported.", output.ToString());
        }
    }
}

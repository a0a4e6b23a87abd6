namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.Remoting.Messaging;
    using System.Runtime.Remoting.Proxies;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using IXVIVAN.BelviVex.IstaLauncher.Contract;
    using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
    using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
    using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
    using IXVIVAN.BelviVex.IstaLauncherService.Impl;
    using IXVIVAN.BelviVex.TricLogging;
    using IXVIVAN.BelviVex.TricPackaging.Classes;
    using log4net.Appender;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The jobs that end in a Windows tool or library, run here against the stand-ins of stubs/:
    /// the Windows Installer (libmsi.so), Updater.exe, netsh, net, xdelta3 and WMI.
    /// </summary>
    public class HostToolsTests
    {
        private static readonly string Repository = FindRepository(AppDomain.CurrentDomain.BaseDirectory);
        private static readonly string StubsLog = Path.Combine(TestEnvironment.Root, "stubs.log");
        private static readonly MemoryAppender Log = new MemoryAppender();

        static HostToolsTests()
        {
            // As the README's start commands: netsh and net on PATH, the stand-ins' log in a file.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUBS_LOG", StubsLog);
            TricLogger.Info("HostToolsTests", "log capture");
            log4net.Config.BasicConfigurator.Configure(Log);
        }

        private static string FindRepository(string folder)
        {
            return Directory.Exists(Path.Combine(folder, "stubs", "bin")) ? folder : FindRepository(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        /// <summary>
        /// Answers an interface's calls by method name; the front end's and the backend's parts.
        /// </summary>
        private sealed class Fake<T> : RealProxy
        {
            private readonly Func<string, object[], object> answer;

            private Fake(Func<string, object[], object> answer) : base(typeof(T))
            {
                this.answer = answer;
            }

            public static T With(Func<string, object[], object> answer) => (T)new Fake<T>(answer).GetTransparentProxy();

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                return new ReturnMessage(answer(call.MethodName, call.Args), null, 0, call.LogicalCallContext, call);
            }
        }

        internal static string Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// An installer package signed (Authenticode) with the project's own key, ISTA.pfx.
        /// </summary>
        private static string SignedMsi(string folder, string fileName)
        {
            var msi = Path.Combine(folder, fileName);
            Run("msibuild", "\"" + msi + ".unsigned\" -s ISTA IXVIVAN \";1033\" {" + Guid.NewGuid().ToString().ToUpperInvariant() + "}");
            Run("osslsigncode", "sign -pkcs12 \"" + Path.Combine(Repository, "src/BelviVex/TricPackaging/Resources/ISTA.pfx") +
                                "\" -pass IstaPackerKey -in \"" + msi + ".unsigned\" -out \"" + msi + "\"");
            return msi;
        }

        private static InstallationResult PerformServiceTasks(IstaPackage package, string download)
        {
            var service = new IstaLaucherServiceImpl { LauncherCallback = Fake<IIstaLauncherServiceCallback>.With((name, args) => name == "ContinueAfterErrorAccessingFile" ? (object)false : null) };
            return service.PerformServiceTasks(service.GetServiceTasks(new[] { package }), download, Path.Combine(download, "..", "Temp"), false, false);
        }

        [Fact]
        public void SystemPackageSignedWithTheProjectKeyIsRefusedAtItsSignatureCheckUnderMono()
        {
            var download = TestEnvironment.NewFolder("Downloads");
            var package = ServiceTests.Package("ISTA-SYSTEM", "SYSTEM");
            package.FileName = Path.GetFileName(SignedMsi(download, "ISTA-SYSTEM_4.50.10.msi"));
            CoreTests.SetIstaVersions("4.49.00");

            var fault = Assert.Throws<FaultException<InstallationException>>(() => PerformServiceTasks(package, download));

            Assert.Equal("The package is not signed.", fault.Detail.ErrorText);
            Assert.Equal("4.50.00", Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\IXVIVANGroup\ISPI\ISTA", "ProductVersion", null));
        }

        [Fact]
        public void SwiDeltaPackageRebuildsTheFileFromThePreviousOneWithXdelta3()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\IXVIVANGroup\ISPI\ISTA", "InstallLocation", TestEnvironment.NewFolder("ista"));
            var target = Path.Combine(new IstaRegistryInternal().GetIstaInstallationLocation(), "PSdZ", "data_swi");
            var previous = TestEnvironment.WriteFile(target, "ecu/old.bin", string.Concat(Enumerable.Repeat("flash data 4.50.09;", 200)));
            var source = TestEnvironment.NewFolder("swi-src");
            var next = TestEnvironment.WriteFile(source, "new.bin", File.ReadAllText(previous).Replace("4.50.09;", "4.50.10;"));
            Run("xdelta3", "-e -s \"" + previous + "\" \"" + next + "\" \"" + Path.Combine(source, "new.xdelta") + "\"");
            string md5;
            using (var checker = new Md5Checker())
            {
                md5 = checker.GetFileMd5(next);
            }

            TestEnvironment.WriteFile(source, "InstallDescription.xml",
                "<InstallDescription><VersionInfo><Version>4.50.10</Version><Type>delta</Type><Description>4.50.10</Description></VersionInfo>" +
                "<PackagesInfo><Packages><Package Name=\"pdx-bundle\"><Directories /><Files><File Operation=\"delta\" Source=\"files/new.xdelta\"" +
                " Target=\"ecu/new.bin\" FilenamePrev=\"ecu/old.bin\" Checksum=\"" + md5 + "\" /></Files></Package></Packages></PackagesInfo></InstallDescription>");
            var download = TestEnvironment.NewFolder("Downloads");
            new TricPackageCompressor(Path.Combine(download, "SWI-DATA.istapkg"), new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("InstallDescription.xml", Path.Combine(source, "InstallDescription.xml")),
                new KeyValuePair<string, string>("files/new.xdelta", Path.Combine(source, "new.xdelta"))
            }).CompressFile(1, null, null, false);

            PerformServiceTasks(ServiceTests.Package("SWI-DATA", "SWI_DATA"), download);

            Assert.Equal(File.ReadAllText(next), File.ReadAllText(Path.Combine(target, "ecu/new.bin")));
            Assert.Contains("4.50.10", new IstaRegistryInternal().GetSWIVersionQueue());
        }

        /// <summary>
        /// Starts a setup as the core does (OnlineUpdateMeltaNexService, CommonServices) and waits
        /// for Updater.exe, which the Admin Client's install location in the registry holds.
        /// </summary>
        private static string RunSetup(Action<OnlineUpdateMeltaNexService> start)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IXVIVAN\ISPI\MELTANEX\ISPI Admin Client", "InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            // The Admin Client's working folder for its setups (Mono's process start reads its '\' as '/').
            Directory.CreateDirectory(Path.Combine(IXVIVAN.meltaNex.CommonServices.Models.ConfigurationHelper.FindISPIDataPath(), "IXVIVAN/ISPI/temp/MELTANEX/ISPI Admin Client"));
            File.WriteAllText(StubsLog, string.Empty);

            start(new OnlineUpdateMeltaNexService(null));

            for (var wait = 0; wait < 300 && !File.ReadAllText(StubsLog).Contains("Updater.exe exits"); wait++)
            {
                Thread.Sleep(100);
            }

            return File.ReadAllText(StubsLog);
        }

        [Fact]
        public void LauncherUpdateRunsTheDownloadedMsiThroughUpdater()
        {
            var msi = TestEnvironment.WriteFile(TestEnvironment.NewFolder("Downloads"), "IXVIVAN_ISPI_ISTA-LAUNCHER_4.50.10.msi", "msi");

            var log = RunSetup(backend => Assert.True(backend.ExecuteIstaLauncherSetup(new Uri(msi))));

            Assert.Contains("\"execute_norestart\"", log);
            Assert.Contains("MsiInstallProduct(\"" + msi + "\", \"\") returned 0", log);
            Assert.Contains("Updater.exe exits with 0", log);
        }

        [Fact]
        public void UninstallOfAPackageWhoseMsiIsGoneEndsWithTheInstallersOpenFailure()
        {
            var msi = Path.Combine(TestEnvironment.NewFolder("Downloads"), "ISTA-SYSTEM_4.50.10.msi");

            var log = RunSetup(backend => backend.ExecuteIapSetup(new[] { new Uri(msi) }, "uninstall", true));

            Assert.Contains("This installation package could not be opened: " + msi, log);
            Assert.Contains("Updater.exe exits with 1619", log);
        }

        [Fact]
        public void RegisterUrlReservesTheUrlWithNetsh()
        {
            Log.Clear();

            new IstaLaucherServiceImpl().RegisterURL("http://+:8090/IstaLauncher/");

            var messages = Log.GetEvents().Select(entry => entry.RenderedMessage).ToList();
            Assert.Contains(messages, message => message.EndsWith("standard output: URL reservation successfully added"));
            Assert.Contains(messages, message => message.EndsWith("URL registration finished successfully!"));
        }

        [Fact]
        public void SharedStorageCredentialsAreStoredEncryptedAndServeTheNextConnection()
        {
            var folder = TestEnvironment.NewFolder("share");
            var share = @"\\localhost" + folder.Replace('/', '\\');
            var backend = Fake<IOnlineUpdateMeltaNexService>.With((name, args) =>
                name == "GetMeltaNexSharedStoragePath" ? share : (object)NetUtils.ConnectionToShareExists(folder, true));
            var asked = 0;
            var callback = Fake<IInstallationProcessCallback>.With((name, args) =>
            {
                if (name == "RequestUserCredentialsForSharedStorage")
                {
                    asked++;
                    return Tuple.Create(@"corp\dealer", "share password");
                }

                (args.FirstOrDefault() as Task)?.Wait();
                return null;
            });
            var registry = new IstaRegistry();
            var requirements = new IstaInstallationRequirements(registry, new IstaLaucherServiceImpl(), backend, callback);

            requirements.CheckSharedStorageAccess(true);
            Assert.Equal(@"corp\dealer", registry.GetSharedStorageUser());
            Assert.DoesNotContain("share password", registry.GetSharedStoragePassword());
            Assert.NotEmpty(registry.GetSharedStoragePassword());

            Assert.True(NetUtils.CallNetProcess("use \"" + folder + "\" /DELETE /YES", true));
            requirements.CheckSharedStorageAccess(true);
            Assert.Equal(1, asked);
            Assert.True(NetUtils.ConnectionToShareExists(folder, true));

            // A shared storage path that is no network share is reported as not available.
            var localBackend = Fake<IOnlineUpdateMeltaNexService>.With((name, args) => name == "GetMeltaNexSharedStoragePath" ? Path.Combine(folder, "gone") : (object)false);
            var local = new IstaInstallationRequirements(registry, new IstaLaucherServiceImpl(), localBackend, callback);
            Assert.Throws<IstaLauncherCore.Classes.Exceptions.SharedStorageNotAvailableException>(() => local.CheckSharedStorageAccess(true));
        }
    }
}

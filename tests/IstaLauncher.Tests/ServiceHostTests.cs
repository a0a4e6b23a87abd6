namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using IXVIVAN.BelviVex.IstaLauncher.Contract;
    using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
    using IXVIVAN.BelviVex.IstaLauncherConsole;
    using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
    using IXVIVAN.BelviVex.IstaLauncherService;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The service program's host, called through the launcher's own client over net.tcp.
    /// </summary>
    public sealed class ServiceHostTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test starts and stops its own host on the
        /// same endpoint.
        /// </summary>
        private readonly IstaLauncherWindowsService host = new IstaLauncherWindowsService();
        private readonly IstaLauncherServiceClient client;

        private sealed class Listener : IServiceTaskListener
        {
            /// <summary>
            /// A concurrent queue, because the state callbacks may arrive on threads other than the
            /// test's.
            /// </summary>
            public readonly ConcurrentQueue<InstallationTaskState> States = new ConcurrentQueue<InstallationTaskState>();
            public void OnMessageChanged(string message) { }
            public void OnProgressChanged(double progress) { }
            public void OnStateChanged(InstallationTaskState state) => States.Enqueue(state);
        }

        public ServiceHostTests()
        {
            host.StartHost(IstaLauncherServiceEndpoint.Address);
            // The prompt input is empty and the output is discarded, so nothing can wait on a
            // console.
            client = new IstaLauncherServiceClient(new ConsoleCallback(new StringReader(string.Empty), TextWriter.Null));
        }

        public void Dispose()
        {
            host.StopHost();

            // Mono's WCF leaves an ambient transaction on the calling thread; a later test's
            // SQLite connection would enlist in it and never commit.
            System.Transactions.Transaction.Current = null;
        }

        [Fact]
        public void PackageIsInstalledThroughTheServiceAndAMissingOneFaultsTyped()
        {
            var root = TestEnvironment.NewFolder("service");
            var install = Path.Combine(root, "install");
            // The service takes the install location from this key. The ISTA/ prefix of a part
            // maps onto it.
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\IXVIVANGroup\ISPI\ISTA"))
            {
                key.SetValue("InstallLocation", install);
            }

            var download = Path.Combine(root, "Downloads");
            Directory.CreateDirectory(download);
            PackagingTests.BuildPackage(download, "ISTA-DATA.istapkg", "ISTA/testdata/readme.txt");
            var tasks = client.GetServiceTasks(new[] { ServiceTests.Package("ISTA-DATA", "DIAGNOSE_DATA") }).ToList();
            var listener = new Listener();
            // Listeners must be attached before PerformServiceTasks, or the state changes go
            // unrecorded.
            tasks.ForEach(task => client.SetServiceTaskListener(task.TaskId, listener));

            client.PerformServiceTasks(tasks, download, Path.Combine(root, "Temp"), false, false);

            Assert.Equal("content of ISTA/testdata/readme.txt", File.ReadAllText(Path.Combine(install, "testdata", "readme.txt")));
            // 4.50.10 comes from the defaults in ServiceTests.Package, not from the package file.
            Assert.Equal("4.50.10", new IstaRegistry().GetGlobalDiagDataVersion().ToString());
            Assert.Contains(InstallationTaskState.Done, listener.States);

            var missing = client.GetServiceTasks(new[] { ServiceTests.Package("ISTA-MISSING", "SYSTEM") });
            // No file for the package exists in the download folder. The typed fault must cross
            // the service boundary and still carry the package.
            var fault = Assert.Throws<MissingPackageException>(() => client.PerformServiceTasks(missing, download, Path.Combine(root, "Temp"), false, false));
            Assert.Equal("ISTA-MISSING", fault.Package.PackageName);
        }

        [Fact]
        public void SchedulerSettingsSavedThroughTheServiceAreReadBackFromTheRegistry()
        {
            client.SaveUpdateSchedulerSettings(5, 30, new[] { DayOfWeek.Monday, DayOfWeek.Friday }, true);

            var registry = new IstaRegistry();
            // The arguments are defaults. They differ from the saved values, so the assertions
            // prove the values were read back.
            Assert.Equal(5, registry.GetUpdateHour(22));
            Assert.Equal(30, registry.GetUpdateMinute(0));
            // Sorted, because the order in which the days are stored is not part of the contract.
            Assert.Equal("Monday,Friday", string.Join(",", registry.GetUpdateDays().OrderBy(day => day)));
            Assert.True(registry.IsAutoUpdateEnabled());
        }
    }
}

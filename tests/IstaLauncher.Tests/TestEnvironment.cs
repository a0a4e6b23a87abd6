// The tests share one registry store and one process environment, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IXVIVAN.BelviVex.IstaLauncher.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Gives each test run its own folders and its own Mono registry store, so that no test writes
    /// under /etc or into another run's data.
    /// </summary>
    internal static class TestEnvironment
    {
        /// <summary>
        /// Runs when the test assembly loads, before any test touches the registry: Mono fixes its
        /// registry store at the first access.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestEnvironment).TypeHandle);
        }

        static TestEnvironment()
        {
            Root = Path.Combine(Path.GetTempPath(), "istalauncher-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            }
        }

        public static string Root { get; }

        public static string NewFolder(string name)
        {
            var folder = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs WCF work on a thread of its own: Mono's WCF leaves a transaction scope on the thread
        /// that opens a host or calls a service, which a later test's SQLite connection would meet.
        /// </summary>
        public static void OnOwnThread(Action action)
        {
            var thread = new System.Threading.Thread(() => action());
            thread.Start();
            thread.Join();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string WriteFile(string folder, string relativePath, string content)
        {
            var path = Path.Combine(folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The compiler's marker for a module initializer, which net48 does not declare.</summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

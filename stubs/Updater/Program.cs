// Stand-in for Updater.exe, the ISPI Admin Client's setup runner. CommonServices'
// UpdateProcessManager.ExecuteSetup starts it (beside the entry assembly, else in the Admin Client's
// InstallLocation) for the launcher's own update and the uninstall of ISTA as
//     Updater.exe execute|execute_norestart "<program>" "<url>|<url>..." "<arguments>"
// It logs the call, runs each .msi through the Windows Installer (here the stand-in libmsi.so,
// mapped in Updater.exe.config) with the arguments as its command line, "uninstall" becoming
// REMOVE=ALL, and exits with the installer's code. It downloads nothing (file URLs only) and
// restarts nothing. The log goes to the file named by STUBS_LOG, else to standard output.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Updater
{
    internal static class Program
    {
        private delegate int InstallUiHandler(IntPtr context, uint messageType, string message);

        /// <summary>
        /// Kept in a field so that the collector leaves the delegate that native code calls.
        /// </summary>
        private static readonly InstallUiHandler UiHandler = (context, messageType, message) =>
        {
            Log("  installer: " + message);
            return 0;
        };

        [DllImport("Msi", CharSet = CharSet.Unicode)]
        private static extern uint MsiInstallProduct(string packagePath, string commandLine);

        [DllImport("Msi")]
        private static extern InstallUiHandler MsiSetExternalUI(InstallUiHandler handler, int messageFilter, IntPtr context);

        private static int Main(string[] args)
        {
            Log("Updater.exe " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")));
            if (args.Length < 3 || (args[0] != "execute" && args[0] != "execute_norestart"))
            {
                Log("Usage: Updater.exe execute|execute_norestart \"<program>\" \"<url>|<url>...\" [\"<arguments>\"]");
                return 87;
            }

            var arguments = args.Length > 3 ? args[3] : string.Empty;
            var commandLine = arguments == "uninstall" ? "REMOVE=ALL" : arguments;
            MsiSetExternalUI(UiHandler, -1, IntPtr.Zero);
            uint exitCode = 0;
            foreach (var url in args[2].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var package = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : url;
                exitCode = MsiInstallProduct(package, commandLine);
                Log(string.Format("MsiInstallProduct(\"{0}\", \"{1}\") returned {2}", package, commandLine, exitCode));
                if (exitCode != 0 && exitCode != 3010)
                {
                    break;
                }
            }

            Log("Updater.exe exits with " + exitCode);
            return (int)exitCode;
        }

        private static void Log(string line)
        {
            var logFile = Environment.GetEnvironmentVariable("STUBS_LOG");
            if (string.IsNullOrEmpty(logFile))
            {
                Console.WriteLine(line);
            }
            else
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
    }
}

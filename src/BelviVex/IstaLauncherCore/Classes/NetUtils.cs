using System;
using System.Diagnostics;
using System.Globalization;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    /// <summary>
    /// Connects, lists and drops network shares through the system's "net use".
    /// </summary>
    public static class NetUtils
    {
        /// <summary>
        /// True when "net use" lists a connection to the share.
        /// </summary>
        public static bool ConnectionToShareExists(string share, bool hideWindow)
        {
            var output = RunNet("use", hideWindow, out var exitCode);
            // Trailing slashes are trimmed so "\\srv\share\" still matches the listed form. The
            // match is a case-insensitive substring search. A failed run (exit code -1) reports no
            // connection.
            return exitCode == 0 && output.IndexOf(share.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Runs "net" with the arguments; true when it exits with 0.
        /// </summary>
        public static bool CallNetProcess(string netArguments, bool hideWindow)
        {
            RunNet(netArguments, hideWindow, out var exitCode);
            return exitCode == 0;
        }

        /// <summary>
        /// Connects the share with the user's credentials, not persistent across logons.
        /// </summary>
        public static bool EstablishNetworkConnection(Uri share, string user, string password)
        {
            if (share == null)
            {
                TricLogger.Warning("NetUtils.EstablishNetworkConnection()", "No share given.");
                return false;
            }

            // A null user or password becomes empty. Quotes are removed so neither value can end
            // its quoted argument. The share is the URI's local path, such as \\srv\share.
            var arguments = string.Format(CultureInfo.InvariantCulture, "use \"{0}\" \"{1}\" /USER:\"{2}\" /PERSISTENT:NO",
                share.LocalPath.TrimEnd('\\', '/'), (password ?? string.Empty).Replace("\"", string.Empty), (user ?? string.Empty).Replace("\"", string.Empty));
            return CallNetProcess(arguments, true);
        }

        private static string RunNet(string arguments, bool hideWindow, out int exitCode)
        {
            var startInfo = new ProcessStartInfo("net", arguments)
            {
                CreateNoWindow = hideWindow,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    var output = process.StandardOutput.ReadToEnd();
                    var error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    TricLogger.Debug("NetUtils.RunNet()", "net exited with {0}. {1}", exitCode, error);
                    return output;
                }
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("NetUtils.RunNet()", exception);
                // A process that cannot start is reported as exit code -1 with empty output, so
                // callers see false.
                exitCode = -1;
                return string.Empty;
            }
        }
    }
}

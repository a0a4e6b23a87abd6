/*
 * Finds every Ethernet or Wi-Fi interface that has a gateway and an IPv4 unicast address, logs it,
 * and runs netsh to set the MTU of its IPv4 subinterface to 1492 with store=persistent.
 * ConfigureNetworkInterfaces does the selection and SetMtu runs the command. Errors are logged and
 * never reach the caller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl
{
    internal static class CommonUtils
    {
        public static void ConfigureNetworkInterfaces()
        {
            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var networkInterfaceProperty = networkInterface.GetIPProperties();

                    // An interface without any gateway address is skipped.
                    if (networkInterfaceProperty.GatewayAddresses.FirstOrDefault() == null)
                        continue;

                    if (networkInterface.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                        networkInterface.NetworkInterfaceType != NetworkInterfaceType.Ethernet)
                        continue;

                    foreach (var address in networkInterfaceProperty.UnicastAddresses)
                    {
                        // SetMtu runs once per IPv4 address, so an interface with two IPv4
                        // addresses gets the same netsh command twice.
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        var ipv4 = networkInterfaceProperty.GetIPv4Properties();

                        TricLogger.Info("CommonUtils.ConfigureNetworkInterfaces",
                                        "Network interface: {0} (Idx: {1} - MTU: {2})", networkInterface.Description,
                                        ipv4.Index, ipv4.Mtu);

                        SetMtu(ipv4.Index);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while enumerating stops the loop, so interfaces after the failing one
                // are not processed.
                TricLogger.ErrorException(
                                          "CommonUtils.ConfigureNetworkInterfaces", ex);
            }
        }

        private static void SetMtu(int interfaceIdx)
        {
            try
            {
                // Invariant culture makes the index plain digits in the netsh argument.
                string arguments = string.Format(CultureInfo.InvariantCulture, "interface ipv4 set subinterface {0} mtu=1492 store=persistent", interfaceIdx);

                // UseShellExecute must be false for redirection, and CreateNoWindow keeps netsh
                // hidden.
                Process netsh = Process.Start(new ProcessStartInfo("netsh", arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
                // Blocks with no timeout until netsh exits, so its exit code can be logged.
                netsh.WaitForExit();

                // A non-zero exit code is only logged at debug level and is not treated as an
                // error.
                TricLogger.Debug("CommonUtils.SetMtu", "Subinterface {0}: Set MTU to 1492 (Code: {1})", interfaceIdx, netsh.ExitCode);
            }
            catch (Exception e)
            {
                // Logged as a warning so that one interface failing does not abort the caller's
                // loop.
                TricLogger.WarningException("CommonUtils.SetMtu", e);
            }
        }
    }
}

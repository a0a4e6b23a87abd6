using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    /// <summary>
    /// Where the service listens and the launcher dials: the address comes from the program's
    /// configuration and the binding from the address's scheme, so both ends always match.
    /// </summary>
    public static class IstaLauncherServiceEndpoint
    {
        public const string AddressSetting = "IXVIVAN.BelviVex.IstaLauncher.ServiceAddress";

        public const string DefaultAddress = "net.pipe://localhost/IstaLauncherWindowsService/IstaLauncherService";

        public static Uri Address
        {
            get { return new Uri(ConfigurationManager.AppSettings[AddressSetting] ?? DefaultAddress); }
        }

        /// <summary>
        /// Timeouts are unbounded because an install or download can run for a long time; a
        /// finite timeout would fault the channel mid-install. The message size limit is raised
        /// so large task lists and results fit. A net.tcp channel gets a short close timeout,
        /// because under Mono its Close waits that long and then throws.
        /// </summary>
        public static Binding CreateBinding(Uri address)
        {
            if (address.Scheme == Uri.UriSchemeNetTcp)
            {
                // A socket takes its timeouts in whole milliseconds, so the longest one it takes
                // (about 24 days) stands for unbounded.
                return new NetTcpBinding(SecurityMode.None)
                {
                    ReceiveTimeout = TimeSpan.FromMilliseconds(int.MaxValue),
                    SendTimeout = TimeSpan.FromMilliseconds(int.MaxValue),
                    CloseTimeout = TimeSpan.FromMilliseconds(1),
                    MaxReceivedMessageSize = int.MaxValue
                };
            }

            return new NetNamedPipeBinding()
            {
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = TimeSpan.MaxValue,
                MaxReceivedMessageSize = int.MaxValue
            };
        }
    }
}

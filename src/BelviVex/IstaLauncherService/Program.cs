using System;
using System.ServiceProcess;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncher.Contract;

namespace IXVIVAN.BelviVex.IstaLauncherService
{
    internal static class Program
    {
        /// <summary>
        /// Runs as the Windows service when the service control manager starts it; started from a
        /// console (always so under Mono, where there is none), it serves until Ctrl+C or the end
        /// of its input.
        /// </summary>
        private static void Main()
        {
            var service = new IstaLauncherWindowsService();
            if (!Environment.UserInteractive && Environment.OSVersion.Platform != PlatformID.Unix)
            {
                ServiceBase.Run(service);
                return;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                eventArgs.Cancel = true;
                stop.Set();
            };
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }

                stop.Set();
            }) { IsBackground = true }.Start();

            service.StartHost(IstaLauncherServiceEndpoint.Address);
            Console.WriteLine("IstaLauncherWindowsService listening on {0}. Ctrl+C or end of input stops it.", service.Address);
            stop.WaitOne();
            service.StopHost();
        }
    }
}

using System;
using System.ServiceModel;
using System.ServiceProcess;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherService.Impl;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherService
{
    /// <summary>
    /// Hosts the launcher service on the configured address while it runs.
    /// </summary>
    public class IstaLauncherWindowsService : ServiceBase
    {
        private ServiceHost serviceHost;

        public IstaLauncherWindowsService()
        {
            ServiceName = "IstaLauncherWindowsService";
        }

        public Uri Address { get; private set; }

        public void StartHost(Uri address)
        {
            CommonUtils.ConfigureNetworkInterfaces();

            Address = address;
            serviceHost = new ServiceHost(new IstaLaucherServiceImpl());
            serviceHost.AddServiceEndpoint(typeof(IIstaLauncherService), IstaLauncherServiceEndpoint.CreateBinding(address), address);
            serviceHost.Open();
            TricLogger.Info("IstaLauncherWindowsService.StartHost()", "Listening on {0}", address);
        }

        public void StopHost()
        {
            if (serviceHost == null)
            {
                return;
            }

            try
            {
                serviceHost.Close(TimeSpan.FromSeconds(5));
            }
            catch (Exception exception)
            {
                TricLogger.WarningException("IstaLauncherWindowsService.StopHost()", exception);
                serviceHost.Abort();
            }

            serviceHost = null;
            TricLogger.Info("IstaLauncherWindowsService.StopHost()", "Stopped.");
        }

        protected override void OnStart(string[] args)
        {
            StartHost(IstaLauncherServiceEndpoint.Address);
        }

        protected override void OnStop()
        {
            StopHost();
        }
    }
}

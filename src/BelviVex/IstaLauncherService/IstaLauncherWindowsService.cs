using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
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
            serviceHost.Description.Behaviors.Add(new FaultAsReplyBehavior());
            IstaLauncherServiceEndpoint.AddKnownTypes(serviceHost.AddServiceEndpoint(typeof(IIstaLauncherService), IstaLauncherServiceEndpoint.CreateBinding(address), address));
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

        /// <summary>
        /// Sends a fault with its operation's reply action. Mono's duplex client takes only a
        /// message with a reply action as the answer to its call; a fault with the fault action
        /// never reaches the caller, which then waits forever. The typed detail is found by its
        /// element either way.
        /// </summary>
        private sealed class FaultAsReplyBehavior : IServiceBehavior, IErrorHandler
        {
            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers)
                {
                    dispatcher.ErrorHandlers.Add(this);
                }
            }

            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }

            public bool HandleError(Exception error)
            {
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                var action = OperationContext.Current?.IncomingMessageHeaders.Action;
                if (error is FaultException faultException && action != null)
                {
                    // Mono gives a fault made from a reason alone an empty code, which it cannot write.
                    var messageFault = faultException.CreateMessageFault();
                    if (string.IsNullOrEmpty(messageFault.Code.Name))
                    {
                        messageFault = MessageFault.CreateFault(new FaultCode("Sender"), faultException.Reason);
                    }

                    fault = Message.CreateMessage(version, messageFault, action + "Response");
                }
            }
        }
    }
}

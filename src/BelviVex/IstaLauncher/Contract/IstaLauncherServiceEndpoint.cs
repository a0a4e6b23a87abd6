using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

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
        /// because under Mono its Close waits that long and then throws; the connection itself
        /// closes well within it.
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
                    CloseTimeout = TimeSpan.FromMilliseconds(100),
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

        /// <summary>
        /// Gives every operation's serializer the contract's known types (the package classes
        /// behind IIstaPackage). Mono's message formatter leaves them out for synchronous
        /// operations, so without this no package crosses the channel there.
        /// </summary>
        public static void AddKnownTypes(ServiceEndpoint endpoint)
        {
            foreach (var operation in endpoint.Contract.Operations)
            {
                operation.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
            }
        }

        private sealed class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
        {
            private readonly OperationDescription operation;

            public KnownTypesSerializerBehavior(OperationDescription operation)
                : base(operation)
            {
                this.operation = operation;
            }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, (knownTypes ?? new List<Type>()).Union(operation.KnownTypes).ToList());
            }
        }
    }
}

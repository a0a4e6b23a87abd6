/*
 * Data contract for one task: its action, package, progress, state and id. IstaPackage is
 * registered as a known type because Package is declared as the interface, and the data contract
 * serializer must know the concrete type.
 */
using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    [KnownType(typeof(IstaPackage))]
    [DataContract]
    public class IstaLauncherServiceTask : IIstaLauncherServiceTask
    {
        [DataMember]
        public InstallationTaskAction Action { get; set; }

        [DataMember]
        public IIstaPackage Package { get; set; }

        [DataMember]
        public double Progress { get; set; }

        [DataMember]
        public InstallationTaskState State { get; set; }

        [DataMember]
        public Guid TaskId { get; set; }
    }
}

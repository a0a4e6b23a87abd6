/*
 * Data contract holding a single flag that says whether a reboot is required.
 */
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract
{
    [DataContract]
    public class InstallationResult
    {
        [DataMember]
        public bool IsRebootRequired { get; set; }
    }
}

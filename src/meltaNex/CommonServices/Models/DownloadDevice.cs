using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Serialized under the contract name "Device". DataContractSerializer also includes the
    /// internal members marked DataMember, so changing their keys changes the payload too.
    /// </summary>
    [DataContract(Name = "Device")]
    public class DownloadDevice
    {
        /// <summary>
        /// Gets the HostName.
        /// </summary>
        [DataMember(Name = "hostname")]
        public string HostName { get; set; }

        /// <summary>
        /// Gets the DeviceId.
        /// </summary>
        [DataMember(Name = "deviceId")]
        internal string DeviceId { get; set; }

        /// <summary>
        /// Gets the identifictaion number.
        /// </summary>
        [DataMember(Name = "ident")]
        internal string Ident { get; set; }

        /// <summary>
        /// Gets whether the device is a download device or not.
        /// </summary>
        [DataMember(Name = "downloadManager")]
        internal bool IsDownloadDevice { get; set; }
    }
}

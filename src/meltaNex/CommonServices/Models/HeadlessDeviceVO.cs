using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Headless device record. The dates come over as strings and are not parsed here. Every member
    /// is internal but still serialized, because it carries DataMember.
    /// </summary>
    [DataContract(Name = "HeadlessDeviceVO")]
    public class HeadlessDeviceVO
    {
        /// <summary>
        /// Gets the serial number.
        /// </summary>
        [DataMember(Name = "serialNumber")]
        internal string Serial { get; set; }

        /// <summary>
        /// Gets the type of the device.
        /// </summary>
        [DataMember(Name = "type")]
        internal string DeviceType { get; set; }

        /// <summary>
        /// Gets the DpNumber.
        /// </summary>
        [DataMember(Name = "dpNumber")]
        internal string DPNumber { get; set; }

        /// <summary>
        /// Gets the OutletNumber.
        /// </summary>
        [DataMember(Name = "outletNumber")]
        internal string OutletNumber { get; set; }

        /// <summary>
        /// Gets the State.
        /// </summary>
        [DataMember(Name = "state")]
        internal string State { get; set; }

        /// <summary>
        /// Gets the DateCreated.
        /// </summary>
        [DataMember(Name = "dateCreated")]
        internal string DateCreated { get; set; }

        /// <summary>
        /// Gets the DateLastSeen.
        /// </summary>
        [DataMember(Name = "dateLastSeen")]
        internal string DateLastSeen { get; set; }
    }
}

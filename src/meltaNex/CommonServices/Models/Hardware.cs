using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// This Data Contract defines the structure of hardware channel provider.
    /// </summary>
    [DataContract(Name = "Hardware")]
    public class Hardware
    {
        /// <summary>
        /// Gets the cpu.
        /// </summary>
        [DataMember(Name = "cpu")]
        internal string CPU { get; set; }

        /// <summary>
        /// Gets the type of the harware.
        /// </summary>
        [DataMember(Name = "model")]
        internal string Model { get; set; }

        /// <summary>
        /// Gets the serial number.
        /// </summary>
        [DataMember(Name = "serial")]
        internal string Serial { get; set; }

        /// <summary>
        /// Gets the system type.
        /// </summary>
        [DataMember(Name = "type")]
        internal string SystemType { get; set; }

        /// <summary>
        /// Gets the vendor.
        /// </summary>
        [DataMember(Name = "vendor")]
        internal string Vendor { get; set; }
    }
}

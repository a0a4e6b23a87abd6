using System;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// This Data Contract defines the structure of info how to upgrade ICS.
    /// </summary>
    [DataContract(Name = "ICSVersion")]
    public class ICSVersion
    {
        /// <summary>
        /// Gets the the number of the ICS Version.
        /// </summary>
        [DataMember(Name = "icsVersionNumber")]
        internal string icsVersionNumber { get; set; }

        /// <summary>
        /// Gets the the part1 number of the ICS Version.
        /// </summary>
        [DataMember(Name = "icsVersionPart1")]
        internal int icsVersionPart1 { get; set; }

        /// <summary>
        /// Gets the the part2 number of the ICS Version.
        /// </summary>
        [DataMember(Name = "icsVersionPart2")]
        internal int icsVersionPart2 { get; set; }

        /// <summary>
        /// Gets the the part3 number of the ICS Version.
        /// </summary>
        [DataMember(Name = "icsVersionPart3")]
        internal int icsVersionPart3 { get; set; }
    }
}

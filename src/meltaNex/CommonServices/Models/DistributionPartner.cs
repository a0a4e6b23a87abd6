using System.Collections.Generic;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Dealer record with its outlets. Members are public with setters; the serialized names are
    /// short keys such as "dpNr" and "hdlNr", so renaming a key breaks the wire format.
    /// </summary>
    [DataContract(Name = "DistributionPartner")]
    public class DistributionPartner
    {
        /// <summary>
        /// Gets the DistributionPartnerNumber.
        /// </summary>
        [DataMember(Name = "dpNr")]
        public string DistributionPartnerNumber { get; set; }

        /// <summary>
        /// Gets the DealerNumber.
        /// </summary>
        [DataMember(Name = "hdlNr")]
        public string DealerNumber { get; set; }

        /// <summary>
        /// Gets the Name.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets the Outlets.
        /// </summary>
        [DataMember(Name = "outletList")]
        public IList<Outlet> Outlets { get; set; }
    }
}

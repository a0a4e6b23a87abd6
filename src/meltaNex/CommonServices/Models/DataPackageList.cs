using System.Collections.Generic;
using System.Runtime.Serialization;


namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// This Data Contract represents the overall structure of the data received from the Server
    /// </summary>
    [DataContract(Name = "DataPackageList")]
    public class DataPackageList
    {
        /// <summary>
        /// Gets or sets data package items.
        /// </summary>
        [DataMember(Name = "package", IsRequired = true)]
        public IList<DataPackage> DataPackageItems { get; set; }
    }
}

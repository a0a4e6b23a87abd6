using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Shared-storage variant of a data package. It adds only the flag that says whether the
    /// package is already present on shared storage.
    /// </summary>
    [DataContract(Name = "DataPackageSharedStorage")]
    public class DataPackageSharedStorage : DataPackage
    {
        /// <summary>
        /// Gets or sets value indicating whether the data package is available on shared storage.
        /// </summary>
        [DataMember(Name = "isOnSharedStorage")]
        public bool IsOnSharedStorage { get; set; }
    }
}

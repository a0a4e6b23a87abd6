using System.Collections.Generic;
using System.Runtime.Serialization;


namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// This Data Contract represents the overall structure of the data to send to the server about packages on shared storage
    /// </summary>
    [DataContract(Name = "DataPackageSharedStorageList")]
    public class DataPackageSharedStorageList
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add items straight away. The
        /// serializer does not run constructors, so a deserialized instance gets its list only from
        /// the "package" member.
        /// </summary>
        public DataPackageSharedStorageList()
        {
            DataPackageSharedStorageItems = new List<DataPackageSharedStorage>();
        }


        /// <summary>
        /// Gets or sets location of shared storage.
        /// </summary>
        [DataMember(IsRequired = true, Name = "sharedStoragePath")]
        public string SharedStoragePath { get; set; }

        /// <summary>
        /// Gets or sets data packages with information whether they are on shared storage.
        /// </summary>
        [DataMember(Name = "package", IsRequired = true)]
        public IList<DataPackageSharedStorage> DataPackageSharedStorageItems { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     Class for DataObsoletePackageList DataContract
    /// </summary>
    [DataContract(Name = "DataObsoletePackageList")]
    public class DataObsoletePackageList
    {
        #region public properties

        /// <summary>
        /// Gets or sets the data package items.
        /// </summary>
        /// <value>
        ///     The  data package items.
        /// </value>
        [DataMember(Name = "package")]
        internal IList<DataObsoletePackage> DataPackageItems { get; set; }

        #endregion
    }
}

using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     Class for DataObsoletePackage DataContract
    /// </summary>
    [DataContract(Name = "DataObsoletePackage")]
    public class DataObsoletePackage
    {
        #region public properties

        /// <summary>
        ///     Gets or sets the package ID.
        /// </summary>
        /// <value>
        ///     The ID.
        /// </value>
        [DataMember(Name = "id")]
        internal string Identifier { get; set; }

        /// <summary>
        ///     Gets or sets the package version.
        /// </summary>
        /// <value>
        ///     The version.
        /// </value>
        [DataMember(Name = "packetVersion")]
        internal string Version { get; set; }

        /// <summary>
        ///     Gets or sets the package language.
        /// </summary>
        /// <value>
        ///     The language.
        /// </value>
        [DataMember(Name = "language")]
        internal string Language { get; set; }

        /// <summary>
        ///     Gets or sets the package filename.
        /// </summary>
        /// <value>
        ///     The filename.
        /// </value>
        [DataMember(Name = "fileName")]
        internal string FileName { get; set; }


        #endregion
    }
}

using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Class for the custom storing of Operating System information
    /// </summary>
    [DataContract(Name = "CustomOperatingSystem")]
    public class CustomOperatingSystem
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "name")]
        internal string Name { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [DataMember(Name = "version")]
        internal string Version { get; set; }
    }
}

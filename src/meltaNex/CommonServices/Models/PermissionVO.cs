using System.Runtime.Serialization;
namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Contains permission value object
    /// </summary>
    [DataContract(Name = "PermissionVO")]
    public class PermissionVO
    {
        /// <summary>
        /// Gets or sets applicationname property
        /// </summary>
        [DataMember(Name = "applicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Gets or sets key for permission
        /// </summary>
        [DataMember(Name = "key")]
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets value for permission
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}

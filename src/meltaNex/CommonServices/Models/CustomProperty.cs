using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Class for custom prperties to be presented in the Json service
    /// </summary>
    [DataContract(Name = "CustomProperty")]
    public class CustomProperty
    {
        #region public properties

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [DataMember(Name = "propertyName")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        #endregion
    }
}

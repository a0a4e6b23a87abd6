using System;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// One site parameter from the server, identified by namespace, country code, environment and
    /// name. The Environment property is a string and is not the Environment model class.
    /// </summary>
    [DataContract(Name = "LocationBasedParameter")]
    public class LocationBasedParameter
    {
        /// <summary>
        /// Gets the fully qualified id of the field.
        /// </summary>
        [DataMember(Name = "namespace")]
        internal string Namespace { get; set; }

        /// <summary>
        /// Gets the country code.
        /// </summary>
        [DataMember(Name = "countryCode")]
        internal string CountryCode { get; set; }

        /// <summary>
        /// Gets the environment.
        /// </summary>
        [DataMember(Name = "environment")]
        internal string Environment { get; set; }

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        [DataMember(Name = "parameter")]
        internal string Name { get; set; }

        /// <summary>
        /// Gets the value of the parameter.
        /// </summary>
        [DataMember(Name = "value")]
        internal string Value { get; set; }
    }
}

#region Service
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Serialization;


namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Contains Services related Information. For Instance Service name & version
    /// </summary>
    [DataContract(Name = "Service")]
    internal class ServiceInfo
    {
        /// <summary>
        /// gets or sets Service Name
        /// </summary>
        [DataMember(Name = "name", IsRequired = true)]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// gets or sets Version List
        /// </summary>
        [DataMember(Name = "versions", IsRequired = true)]
        public IList<ServiceVersionInfo> Versions
        {
            get;
            set;
        }

        /// <summary>
        /// returns Service Name and Version List Object as String
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Versions is formatted with its default ToString, so the list type name appears
            // instead of each element's details.
            return string.Format("{0}: {1}, {2}: {3}", "Name", Name, "Versions", Versions);
        }
    }
}
#endregion Service

#region Service
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Web;
using System.Xml.Serialization;
using System.IO;


namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Contains Version Services Information
    /// </summary>
    [DataContract(Name = "serviceVersion")]
    internal class ServiceVersionInfo
    {
        /// <summary>
        /// gets or sets version of Service
        /// </summary>
        [DataMember(Name = "version", IsRequired = true)]
        public int Version
        {
            get;
            set;
        }
        /// <summary>
        /// gets or sets Http Method
        /// </summary>
        [DataMember(Name = "httpMethod", IsRequired = true)]
        public string HttpMethod
        {
            get;
            set;
        }
        /// <summary>
        /// gets or sets service path
        /// </summary>
        [DataMember(Name = "path", IsRequired = true)]
        public string Path
        {
            get;
            set;
        }

        /// <summary>
        /// Retruns Version details like version, http method and service path
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The field labels are literal strings, so renaming a property does not change the
            // output text.
            return string.Format("{0}: {1}, {2}: {3}, {4}: {5}", "Version", Version, "HttpMethod", this.HttpMethod, "Path", Path);
        }

    }
}
#endregion Service

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces
{
    /// <summary>
    /// Lean description of a package.
    /// </summary>
    [DataContract]
    public class MeltaNexPackage
    {
        [DataMember]
        public string PackageName { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string PackageVersion { get; set; }

        /// <summary>
        /// EmitDefaultValue = false leaves null or default members out of the output, so readers
        /// must treat an absent member as null or false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Requestor { get; set; }

        [DataMember]
        public string CheckSum { get; set; }

        [DataMember]
        public string System { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public List<string> Release { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string FileSize { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Requires { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string BasedUpon { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string LanguageCode { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Description { get; set; }

        /// <summary>
        /// For a bool, false is the default value, so false is never written and an absent member
        /// reads back as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Wuss { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Foss { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Information { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string McAreaOCC { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Forced { get; set; }
    }

    /// <summary>
    /// List of lean package descriptions.
    /// </summary>
    [DataContract]
    public class MeltaNexPackageList
    {
        /// <summary>
        /// Serialized under the member name "Package", not "Packages".
        /// </summary>
        [DataMember(Name = "Package")]
        public List<MeltaNexPackage> Packages { get; set; }
    }
}

using System;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
 
namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     Class for DataPackage DataContract
    /// </summary>
    [DataContract(Name = "DataPackage")]
    public class DataPackage 
    {
        #region public properties

        /// <summary>
        ///     Gets or sets the name.
        /// </summary>
        /// <value>
        ///     The name.
        /// </value>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets the version.
        /// </summary>
        /// <value>
        ///     The version.
        /// </value>
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        ///     Gets or sets the based upon.
        /// </summary>
        /// <value>
        ///     The based upon.
        /// </value>
        [DataMember(Name = "basedUpon")]
        public string BasedUpon { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance is forced.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is forced; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "isForced")]
        public bool IsForced { get; set; }

        /// <summary>
        ///     Gets or sets the name of the file.
        /// </summary>
        /// <value>
        ///     The name of the file.
        /// </value>
        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        /// <summary>
        ///     Gets or sets the URL.
        /// </summary>
        /// <value>
        ///     The URL.
        /// </value>
        [DataMember(Name = "url")]
        public Uri Url { get; set; }

        /// <summary>
        ///     Gets or sets the check sum.
        /// </summary>
        /// <value>
        ///     The check sum.
        /// </value>
        [DataMember(Name = "checkSum")]
        public string CheckSum { get; set; }

        /// <summary>
        ///     Gets or sets the size of the file.
        /// </summary>
        /// <value>
        ///     The size of the file.
        /// </value>
        [DataMember(Name = "fileSize")]
        public long FileSize { get; set; }

        /// <summary>
        ///     Gets or sets the availability.
        /// </summary>
        /// <value>
        ///     The availability.
        /// </value>
        [DataMember(Name = "availability")]
        public string Availability { get; set; }

        /// <summary>
        /// Gets or sets the file type.
        /// </summary>
        /// <value>
        /// The file type.
        /// </value>
        [DataMember(Name = "type")]
        public int FileType { get; set; }

        /// <summary>
        ///     Gets or sets the system.
        /// </summary>
        /// <value>
        ///     The system.
        /// </value>
        [DataMember(Name = "system")]
        public string System { get; set; }

        /// <summary>
        ///     Gets or sets the field verification.
        /// </summary>
        /// <value>
        ///     The field verification.
        /// </value>
        [DataMember(Name = "fieldVerification")]
        public bool FieldVerification { get; set; }

        /// <summary>
        ///     Gets or sets the requires.
        /// </summary>
        /// <value>
        ///     The requires.
        /// </value>
        [DataMember(Name = "requires")]
        public string Requires { get; set; }

        /// <summary>
        /// Gets or sets the priority of this package.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        [DataMember(Name = "priority")]
        public DownloadPriorizationCategories Priority { get; set; }

        #endregion
    }
}

using System;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    ///     Class for configuration basiscs
    /// </summary>
    [DataContract(Name = "ConfigurationBasic")]
    public class ConfigurationBasic
    {
        #region public properties

        /// <summary>
        /// Not a DataMember, so it is never serialized. It always returns ConfigurationsBasic,
        /// whatever the instance holds. ChangeDate below is also not a DataMember, so it stays
        /// default(DateTime) after deserialization.
        /// </summary>
        internal InterfaceVersion InterfaceVersion => InterfaceVersion.ConfigurationsBasic;

        /// <summary>
        ///     Defines Outlet default language
        /// </summary>
        [DataMember(Name = "defaultLanguage")]
        public string DefaultLanguage { get; set; }

        /// <summary>
        ///     Defines Outlet Shared Storage Path
        /// </summary>
        [DataMember(Name = "sharedStoragePath")]
        public string SharedStoragePath { get; set; }

        /// <summary>
        ///     Defines if local shared storage path is default path
        /// </summary>
        [DataMember(Name = "sharedStoragePathIsDefault")]
        public bool SharedStoragePathIsDefault { get; set; }

        /// <summary>
        ///     Defines the Data Packet Size evaluated in Central
        /// </summary>
        [DataMember(Name = "paketSizeToAutoDL")]
        public string PaketSizeToAutoDL { get; set; }

        /// <summary>
        ///     Defines Outlet Contact person Last Name
        /// </summary>
        [DataMember(Name = "contactLastName")]
        public string ContactLastName { get; set; }

        /// <summary>
        ///     Defines Outlet Contact person Given Name
        /// </summary>
        [DataMember(Name = "contactGivenName")]
        public string ContactGivenName { get; set; }

        /// <summary>
        ///     Defines Outlet Contact person phone number
        /// </summary>
        [DataMember(Name = "contactPhone")]
        public string ContactPhone { get; set; }

        /// <summary>
        ///     Defines Outlet contact person Email
        /// </summary>
        [DataMember(Name = "contactEMail")]
        public string ContactEMail { get; set; }

        /// <summary>
        ///     Gets or sets the contact comment.
        /// </summary>
        /// <value>
        ///     The contact comment.
        /// </value>
        [DataMember(Name = "contactComment")]
        public string ContactComment { get; set; }

        /// <summary>
        ///     Gets or sets the PUK encryption shared storage.
        /// </summary>
        /// <value>
        ///     The PUK encryption shared storage. 
        /// </value>
        [DataMember(Name = "pukEncryptionSharedStorage")]
        public string PukEncryptionSharedStorage { get; set; }

        /// <summary>
        ///     Gets or sets the PUK encryption pd.
        /// </summary>
        /// <value>
        ///     The PUK encryption PD.
        /// </value>
        [DataMember(Name = "pukEncryptionPd")]
        public string PukEncryptionPd { get; set; }

        /// <summary>
        ///     Gets or sets the central servers ISPI processing services locator.
        /// </summary>
        /// <value>
        ///     The ISPI processing services locator.
        /// </value>
        [DataMember(Name = "ispiProcessServicesUrl")]
        public string IspiProcessServicesLocator { get; set; }

        /// <summary>
        /// ISPI processing service masterserver
        /// </summary>
        [DataMember(Name = "masterIspiProcessServicesUrl")]
        public string MasterIspiProcessServicesLocator { get; set; }

        /// <summary>
        ///     Gets or sets the PUK send service protocol data.
        /// </summary>
        /// <value>
        ///     The PUK send service protocol data.
        /// </value>
        [DataMember(Name = "pukSendServiceProtocolData")]
        public string PukSendServiceProtocolData { get; set; }

        /// <summary>
        /// Gets or sets the abo languages.
        /// </summary>
        /// <value>
        /// The abo languages.
        /// </value>
        [DataMember(Name = "aboLanguages")]
        public string AboLanguages { get; set; }

        /// <summary>
        /// Gets or sets the time of the central server.
        /// </summary>
        /// <value>
        /// The time of the central server.
        /// </value>
        [DataMember(Name = "centralServerTime")]
        public string CentralServerTime { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [PUK activate process reporting].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [PUK activate process reporting]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "pukActivateProcessReporting")]
        public string PUKActivateProcessReporting { get; set; }

        #endregion

        #region public methods

        /// <summary>
        ///     Called when [deserializing method].
        /// </summary>
        /// <param name="context">The context.</param>
        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            // The data contract serializer skips constructors and calls this before any member is
            // read. If the payload carries sharedStoragePathIsDefault, that value overwrites this
            // one. If the payload omits it, the flag stays false.
            SharedStoragePathIsDefault = false;
        }

        #endregion

        #region internal properties 
        /// <summary>
        ///     Contains last change date from configuration
        /// </summary>
        internal DateTime ChangeDate { get; set; }

        #endregion
    }

    /// <summary>
    /// Class for ConfigurationBasic DataContract to be returned from TestableConfigurationService
    /// </summary>
    [DataContract]
    public class ConfigurationBasicTO : ConfigurationBasic
    {
        #region properties



        /// <summary>
        /// Kai URL - public address of S-Gates
        /// </summary> 
        [DataMember(Name = "kaiUrl")]
        public string kaiUrl { get; set; }

        #endregion

    }
}

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Class for ConfigurationContainer DataContract
    /// </summary>
    [DataContract(Name = "ConfigurationContainer")]
    public class ConfigurationContainer
    {
        #region internal properties
        /// <summary>
        /// Interface version of this instance
        /// </summary>
        internal InterfaceVersion interfaceVersion { get; set; }
        #endregion

        #region public properties
        /// <summary>
        /// Gets or sets the Configuration basic.
        /// </summary>
        /// <value>
        /// The Configuration basic.
        /// </value>
        [DataMember(Name = "configBasic")]
        public ConfigurationBasic ConfigurationBasic { get; set; }
        /// <summary>
        /// Gets or sets the Outlet.
        /// </summary>
        /// <value>
        /// The Outlet.
        /// </value>
        [DataMember(Name = "outlet")]
        public Outlet Outlet { get; set; }
        /// <summary>
        /// Gets or sets the distribution partner.
        /// </summary>
        /// <value>
        /// The distribution partner.
        /// </value>
        [DataMember(Name = "distributionPartner")]
        public DistributionPartner DistributionPartner { get; set; }
        /// <summary>
        /// Gets or sets the package rights.
        /// </summary>
        /// <value>
        /// The package rights.
        /// </value>
        [DataMember(Name = "packageRights")]
        public IList<PackageRight> PackageRights { get; set; }
        #endregion

        #region methods
        /// <summary>
        /// Validates the Instance of this class
        /// </summary>
        /// <param name="exception">contains validation error. Null if validation is correct</param>
        /// <returns>True if validation is correct, otherwise false.</returns>
        public bool Validate(out Exception exception)
        {
            // Only these two parts are required. DistributionPartner and PackageRights may be null
            // or empty and validation still succeeds.
            if (ConfigurationBasic == null || Outlet == null)
            {
                // The exception is returned through the out parameter, not thrown. The caller
                // decides whether to raise it. The text starts with the ICS0133 event text.
                exception = new CommonServiceException(ICSEventId.ICS0133.ToText() + " Outlet or ConfigurationBasic is null.");
                return false;                
            }
            // The out parameter must be set on every path, and null here means the instance is
            // valid.
            exception = null;
            return true;
        }
        #endregion
    }
}

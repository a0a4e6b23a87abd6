/*
 * Holds the distribution partner and outlet data exchanged through data-contract serialization,
 * and derives client settings from the named entries in the custom property list. Each internal
 * getter looks up one property name in Properties and converts its value; when the list is null or
 * has no entry with that name, it returns a fixed default. Some getters also cap the value they
 * read. ArgumentException and InvalidOperationException raised while reading are logged through
 * the Logger singleton, when one is available, and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains data about Outlet
	/// </summary>
	[DataContract(Name = "Outlet")]
	public class Outlet
	{
		/// <summary>
		/// Business relations shared by both serialized spellings
		/// </summary>
		private IList<BusinessRelation> businessRelations;

		/// <summary>
		/// Distribution Partner Number
		/// </summary>
		[DataMember(Name = "dpNr")]
		public string DistributionPartnerNumber { get; set; }
	
		/// <summary>
		/// Distribution Partner Class
		/// </summary>
		[DataMember(Name = "dpClass")]
		public string DistributionPartnerClass { get; set; }

		/// <summary>
		/// Outlet Nr
		/// </summary>
		[DataMember(Name = "outletNr")]
		public string OutletNr { get; set; }
	
		/// <summary>
		/// Name of Outlet
		/// </summary>
		[DataMember(Name = "name")]
		public string Name { get; set; }
	
		/// <summary>
		/// Address
		/// </summary>
		[DataMember(Name = "address")]
		public Address Address { get; set; }
	
		/// <summary>
		/// Contact Details of Outlet
		/// </summary>
		[DataMember(Name = "contact")]
		public Contact Contact { get; set; }
		
		/// <summary>
		/// Business Relation
		/// </summary>
		[DataMember(Name = "businesRelation")]
		public IList<BusinessRelation> BusinessRelations
		{
			// Reads the same backing field as BusinessRelationsBDR, so whichever serialized
			// spelling delivered the list is visible here.
			get { return this.businessRelations; }
			// Writing here also changes what BusinessRelationsBDR returns, because both properties
			// share one field.
			set { this.businessRelations = value; }
		}
	
		/// <summary>
		/// Business Relation
		/// </summary>
		[DataMember(Name = "businessRelation")]
		private IList<BusinessRelation> BusinessRelationsBDR
		{
			// This private member is still a data member, so a payload using the
			// "businessRelation" spelling fills the same list. When serializing, both names are
			// written with the same list. If both appear on input, one assignment overwrites the
			// other.
			get { return this.businessRelations; }
			set { this.businessRelations = value; }
		}
		
		/// <summary>
		/// Gets or Sets custom property list
		/// </summary>
		[DataMember(Name = "properties")]
		public IList<CustomProperty> Properties { get; set; }

        /// <summary>
        /// Gets or Sets permission list
        /// </summary>
        [DataMember(Name = "permissionList")]
        public IList<PermissionVO> Permissions { get; set; }
		
		/// <summary>
		/// Gets cache invalid timespan in hours.
		/// </summary>
		internal int InvalidateDataTimespan
		{
			get
            {
                try
                {
                    if (this.Properties != null)
                    {
                        // The name match is exact and case-sensitive. If several entries share the
                        // name, only the first one found by First is used.
                        if (this.Properties.Any(customProperty => customProperty.Name.Equals("CLIENT_CACHE_EXPIRY")))
                        {
                            // A null value converts to 0. A value that is not a number throws
                            // FormatException, and a value too large for int throws
                            // OverflowException. Neither of these is caught below.
                            int invalidateDataTimespan = Convert.ToInt32(this.Properties.First(customProperty => customProperty.Name.Equals("CLIENT_CACHE_EXPIRY")).Value, CultureInfo.InvariantCulture);
                            // Caps the value at 336 hours (14 × 24). For example, 500 becomes 336
                            // and 48 stays 48. Zero and negative values pass through unchanged.
                            return (invalidateDataTimespan > 336) ? 336 : invalidateDataTimespan;// maximum 14 days
                        }
                    }
                    // The default is 24 when there is no list or no "CLIENT_CACHE_EXPIRY" entry.
                    return 24;
                }
                catch (ArgumentException argumentException)
                {
                    // Logging is skipped when no logger instance exists. The bare throw then
                    // rethrows the exception with its original stack trace.
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "Outlet.InvalidateDataTimespan.get", argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
                    }
                    throw;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    // Handled the same way as the ArgumentException above, but logged under a
                    // different event id.
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0001, "Outlet.InvalidateDataTimespan.get", invalidOperationException.Message, EventKind.Technical, LogLevel.Error, invalidOperationException);
                    }
                    throw;
                }
			}
		}
		
		
		/// <summary>
		/// Gets encrypted password
		/// </summary>
		internal string EncryptedPWD
		{
			get
			{
				try
                {
                    if (this.Properties != null)
                    {
                        if (this.Properties.Any(customProperty => customProperty.Name.Equals("PWD")))
                        {
                            // Returns the stored value of the first "PWD" entry exactly as it is
                            // held. Nothing is transformed here.
                            return this.Properties.First(customProperty => customProperty.Name.Equals("PWD")).Value;
                        }
                    }
                }
                catch (ArgumentException argumentException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "Outlet.EncryptedPWD.get", argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
                    }
                    throw;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0001, "Outlet.EncryptedPWD.get", invalidOperationException.Message, EventKind.Technical, LogLevel.Error, invalidOperationException);
                    }
                    throw;
                }
                // Reached only when there is no list or no "PWD" entry. Callers get an empty
                // string, not null.
                return "";
			}
		}
		
		/// <summary>
		/// Gets number of days maximum running offline WITHOUT an update.
		/// </summary>
        internal int MaxOfflineDays
		{
			get
            {
                try
                {
                    if (this.Properties != null)
                    {
                        if (this.Properties.Any(customProperty => customProperty.Name.Equals("MAX_OFFLINE_DAYS")))
                        {
                            // Parsed the same way as the cache expiry. A null value gives 0, which
                            // falls through to the 14-day cap below and is returned as 0.
                            int maxOfflineDays = Convert.ToInt32(this.Properties.First(customProperty => customProperty.Name.Equals("MAX_OFFLINE_DAYS")).Value, CultureInfo.InvariantCulture);
                            // The mod.xml path is built by joining the common services folder and
                            // the file name with a backslash.
                            string massModFile = InfrastructureHelper.CommonServicesFilePath + "\\mod.xml";
                            // The mod.xml checks run only when the requested value exceeds 14 and
                            // that file exists. Smaller values never touch the file.
                            if (maxOfflineDays > 14 && System.IO.File.Exists(massModFile))
                            {
                                // Both conditions must hold. Because && short-circuits, membership
                                // for this partner and outlet number is checked only after the
                                // signature check passes.
                                if (ActivationCertificateHelper.IsWhiteListSignatureValid(massModFile, "IspiAdminClient")
                                    && ActivationCertificateHelper.IsInWhiteList(massModFile, DistributionPartnerNumber, OutletNr))
                                {
                                    // For a listed outlet the cap is 200. A value of 30 stays 30,
                                    // and a value of 300 becomes 200.
                                    return (maxOfflineDays > 200) ? 200 : maxOfflineDays; // maximum 200 days w/o update if DP/ON in white list
                                }
                            }
                            // Every other case is capped at 14. A value of 30 becomes 14, while 10
                            // stays 10 whether or not mod.xml exists.
                            return (maxOfflineDays > 14) ? 14 : maxOfflineDays; // maximum 14 days w/o update
                        }
                    }
                    // Applies when there is no list or no "MAX_OFFLINE_DAYS" entry.
                    return 14; // default 14 days w/o update
                }
                catch (ArgumentException argumentException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "Outlet.MaxOfflineDays.get", argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
                    }
                    throw;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0001, "Outlet.MaxOfflineDays.get", invalidOperationException.Message, EventKind.Technical, LogLevel.Error, invalidOperationException);
                    }
                    throw;
                }
			}
		}
		
		
		/// <summary>
		/// Gets type of logging
		/// </summary>
		internal String ClientLogLevel
		{
			get
			{
                try
                {
                    if (this.Properties != null)
                    {
                        if (this.Properties.Any(customProperty => customProperty.Name.Equals("CLIENT_LOG_LEVEL")))
                        {
                            // Returns the converted value of the first "CLIENT_LOG_LEVEL" entry.
                            // The text is passed on as it is, without being checked against any
                            // set of levels.
                            return Convert.ToString(this.Properties.First(customProperty => customProperty.Name.Equals("CLIENT_LOG_LEVEL")).Value, CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (ArgumentException argumentException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "Outlet.ClientLogLevel.get", argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
                    }
                    throw;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0001, "Outlet.ClientLogLevel.get", invalidOperationException.Message, EventKind.Technical, LogLevel.Error, invalidOperationException);
                    }
                    throw;
                }
                // Returns "Info" when there is no list or no "CLIENT_LOG_LEVEL" entry.
                return "Info";
			}
		}

        /// <summary>
        /// Check if the Outlet information is empty
        /// </summary>
        public bool IsOutletInformationEmpty
        {
            get
            {
                // True when either identifier is null, empty or whitespace only. Both the partner
                // number and the outlet number must hold text for the outlet to count as filled.
                return string.IsNullOrWhiteSpace(DistributionPartnerNumber) || string.IsNullOrWhiteSpace(OutletNr);
            }
        }

        /// <summary>
		/// Gets Polling timespan in hours
		/// </summary>
		internal int LODPollingTimespan
		{
			get
			{
                try
                {
                    if (this.Properties != null)
                    {
                        if (this.Properties.Any(customProperty => customProperty.Name.Equals("LOD_POLLING_RATE")))
                        {
                            // Unlike the other numeric getters, no upper or lower bound is applied
                            // here, so any int parsed from the "LOD_POLLING_RATE" entry is
                            // returned.
                            return Convert.ToInt32(this.Properties.First(customProperty => customProperty.Name.Equals("LOD_POLLING_RATE")).Value, CultureInfo.InvariantCulture);
                        }
                    }
                }
                catch (ArgumentException argumentException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0123, "Outlet.LODPollingTimespan.get", argumentException.Message, EventKind.Technical, LogLevel.Error, argumentException);
                    }
                    throw;
                }
                catch (InvalidOperationException invalidOperationException)
                {
                    Logger logger = Logger.Instance();
                    if (logger != null)
                    {
                        logger.Log(ICSEventId.ICS0001, "Outlet.LODPollingTimespan.get", invalidOperationException.Message, EventKind.Technical, LogLevel.Error, invalidOperationException);
                    }
                    throw;
                }
                // The default is 600 when there is no list or no "LOD_POLLING_RATE" entry.
                return 600;
			}
		}
	}//end Outlet
}//end namespace Models

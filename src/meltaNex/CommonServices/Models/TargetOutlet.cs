using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains target outlet
	/// </summary>
	[DataContract(Name = "TargetOutlet")]
	public class TargetOutlet
	{
		/// <summary>
		/// Gets or Sets configBasic
		/// </summary>
        [DataMember(Name = "configBasic")]
        protected ConfigurationBasicTO ConfigBasic { get; set; }

		/// <summary>
		/// Gets Distribution Partner
		/// </summary>
		[DataMember(Name = "distributionPartner")]
        private DistributionPartner DistributionPartner { get; set; }
	
		/// <summary>
		/// Gets outlet
		/// </summary>
		[DataMember(Name = "outlet")]
        private Outlet Outlet { get; set; }

        /// <summary>
        /// Gets or Sets Ispi process services locator
        /// </summary>
        public string IspiProcessServicesLocator
        {
            // The getter returns null without creating ConfigBasic; only the setters create it.
            get
            {
                return ConfigBasic?.IspiProcessServicesLocator;
            }
            set
            {
                if (ConfigBasic == null)
                {
                    // The backing object is created lazily so a setter works on an instance
                    // deserialized without configBasic. Note that setting a null value still
                    // creates it.
                    ConfigBasic = new ConfigurationBasicTO();
                }
                ConfigBasic.IspiProcessServicesLocator = value;
            }
        }

        public string MasterIspiProcessServicesLocator
        {
            get
            {
                return ConfigBasic?.MasterIspiProcessServicesLocator;
            }
            set
            {
                if (ConfigBasic == null)
                {
                    ConfigBasic = new ConfigurationBasicTO();
                }
                ConfigBasic.MasterIspiProcessServicesLocator = value;
            }
        }
		
		/// <summary>
		/// Gets or Sets distribution Partner number
		/// </summary>
        public string DistributionPartnerNumber
        {
            get
            {
                return this.DistributionPartner?.DistributionPartnerNumber;
            }
            set
            {
                if (this.DistributionPartner == null)
                {
                    // Name and DistributionPartnerNumber share this single DistributionPartner, so
                    // whichever is set first creates it.
                    this.DistributionPartner = new DistributionPartner();
                }
                this.DistributionPartner.DistributionPartnerNumber = value;
            }
        }

        /// <summary>
        /// Gets or sets distribution partner name
        /// </summary>
        public string Name
        {
            get
            {
                return this.DistributionPartner?.Name;
            }
            set
            {
                if (this.DistributionPartner == null)
                {
                    this.DistributionPartner = new DistributionPartner();
                }
                this.DistributionPartner.Name = value;
            }
        }
		
		/// <summary>
		/// Gets or Sests outlet partner number
		/// </summary>
        public string OutletDistributionPartnerNumber
        {
            get
            {
                return this.Outlet?.DistributionPartnerNumber;
            }
            set
            {
                if (this.Outlet == null)
                {
                    // All outlet setters write into one shared Outlet instance created on the
                    // first set, so outlet fields set separately end up together.
                    this.Outlet = new Outlet();
                }
                this.Outlet.DistributionPartnerNumber = value;
            }
        }
		
		/// <summary>
		/// Gets or Sets OutletNr
		/// </summary>
        public string OutletNr
        {
            get
            {
                return this.Outlet?.OutletNr;
            }
            set
            {
                if (this.Outlet == null)
                {
                    this.Outlet = new Outlet();
                }
                this.Outlet.OutletNr = value;
            }
        }
		
		/// <summary>
		/// Gets or sets outlet name
		/// </summary>
        public string OutletName
        {
            get
            {
                return this.Outlet?.Name;
            }
            set
            {
                if (this.Outlet == null)
                {
                    this.Outlet = new Outlet();
                }
                this.Outlet.Name = value;
            }
        }
		
		/// <summary>
		/// Gets or Sets outlet adress
		/// </summary>
        public Address OutletAddress
        {
            get
            {
                return this.Outlet?.Address;
            }
            set
            {
                if (this.Outlet == null)
                {
                    this.Outlet = new Outlet();
                }
                this.Outlet.Address = value;
            }
        }
		
		/// <summary>
		/// Gets or Sets outlet business relation
		/// </summary>
        public IList<BusinessRelation> OutletBusinessRelations
        {
            get
            {
                return this.Outlet?.BusinessRelations;
            }
            set
            {
                if (this.Outlet == null)
                {
                    this.Outlet = new Outlet();
                }
                // The list is stored by reference on Outlet and is visible through both of its
                // serialized business relation names.
                this.Outlet.BusinessRelations = value;
            }
        }
	}//end TargetOutlet

    /// <summary>
	/// Contains target outlet version 2. There are new added information for example https.
	/// </summary>
    public class TargetOutletV02 : TargetOutlet
    {
        /// <summary>
		/// Gets or Sets the KAI URL
		/// </summary>
        public string KAIUrl
        {
            get
            {
                // The URL is stored in the base class's ConfigBasic, so it is lost when the object
                // is handled only as the base type.
                return ConfigBasic?.kaiUrl;
            }
            set
            {
                if (ConfigBasic == null)
                {
                    ConfigBasic = new ConfigurationBasicTO();
                }
                ConfigBasic.kaiUrl = value;
            }
        }
    }//end TargetOutletV02
}//end namespace Models

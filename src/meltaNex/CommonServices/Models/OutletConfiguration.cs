using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains Outlet Configuration
	/// </summary>
	[DataContract(Name = "OutletConfiguration")]
	public class OutletConfiguration
	{

        /// <summary>
        /// Gets or sets SelfUpdate on server level is active.
        /// </summary>
        [DataMember(Name = "selfUpdate")]
        public bool SelfUpdate { get; set; }

        /// <summary>
        /// Gets or sets ErrorReporting for OnDemandEvent on server level is active.
        /// </summary>
        [DataMember(Name = "errReportOnDActive")]
        public bool ErrReportOnDActive { get; set; }

        /// <summary>
        /// Gets or sets ErrorReporting for OnDemandEvent on server level is defined (incl. set on or off).
        /// </summary>
        [DataMember(Name = "errRepOnDemandDefined")]
        public bool ErrReportOnDemandDefined { get; set; }

        /// <summary>
        /// Gets common
        /// </summary>
        internal static string ClassName
        {
            // This fixed name stays the same if the class is renamed, which makes it usable as a
            // stable identifier.
            get
            {
                return "OutletConfiguration";
            }
        }
	}//end OutletConfiguration
}//end namespace Models

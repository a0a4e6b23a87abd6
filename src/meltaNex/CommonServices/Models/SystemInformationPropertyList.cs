using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains system information properties list
	/// </summary>
	[DataContract(Name = "SystemInformationPropertyList")]
	public class SystemInformationPropertyList 
	{
		/// <summary>
		/// Gets or Sets system information property list
		/// </summary>
        [DataMember(Name = "systeminformationproperty")]
        internal IList<SystemInformationProperty> SystemInformationPropertyItems { get; set; }
	}//end SystemInformationPropertyList
}//end namespace Models

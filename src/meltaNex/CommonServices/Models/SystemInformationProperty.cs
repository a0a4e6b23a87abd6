using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains system information properties
	/// </summary>
	[DataContract(Name = "SystemInformationProperty")]
	public class SystemInformationProperty 
	{
	    /// <summary>
		/// Gets or sets ID
		/// </summary>
        [DataMember(Name = "id")]
	    internal string Id { get; set; }

	    /// <summary>
		/// Gets or sets name
		/// </summary>
        [DataMember(Name = "name")]
        internal string Name { get; set; }

	    /// <summary>
		/// Gets or sets System information
		/// </summary>
        [DataMember(Name = "information")]
        internal string Information { get; set; }
	}//end SystemInformationProperty
}//end namespace Models

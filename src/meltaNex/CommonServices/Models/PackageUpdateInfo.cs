using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains package update information
	/// </summary>
	[DataContract(Name = "PackageUpdateInfo")]
	public class PackageUpdateInfo
	{
		/// <summary>
		/// Gets or sets appliaction family
		/// </summary>
        [DataMember(Name = "applicationFamily")]
	    internal string ApplicationFamily { get; set; }
	    /// <summary>
		/// Gets or Sets update availibility flag
		/// </summary>
        [DataMember(Name = "updateAvailable")]
	    internal string UpdateAvailable { get; set; }
	    /// <summary>
		/// Gets or sets unpublished packages
		/// </summary>
        [DataMember(Name = "unpublishedPackages")]
	    internal string UnpublishedPackages { get; set; }
	    /// <summary>
		/// Gets or sets list of absent packages
		/// </summary>
        [DataMember(Name = "absentPackages")]
	    internal string AbsentPackages { get; set; }
	}//end PackageUpdateInfo
}//end namespace Models

using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains package right
	/// </summary>
	[DataContract(Name = "PackageRight")]
	public class PackageRight 
	{
        /// <summary>
        /// Gets or sets package name
        /// </summary>
	    [DataMember(Name = "packageName")]
	    public string PackageName { get; set; }
	    /// <summary>
		/// Gets or sets version number
		/// </summary>
        [DataMember(Name = "packageVersion")]
	    public string PackageVersion { get; set; }
	    /// <summary>
		/// Gets or sets use end date
		/// </summary>
        [DataMember(Name = "value")]
	    public string UseEndDate { get; set; }
	}//end PackageRight
}//end namespace Models

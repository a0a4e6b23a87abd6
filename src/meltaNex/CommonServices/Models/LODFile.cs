using System.IO;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
	/// <summary>
	/// Contains LOD file
	/// </summary>
	[DataContract(Name = "LODFile")]
	public class LODFile 
	{
		/// <summary>
		/// Gets or sets Request ID
		/// </summary>
	    [DataMember(Name = "requestId")]
	    internal long RequestId { get; set; }

	    /// <summary>
	    /// Gets or sets Log file
	    /// </summary>
	    [DataMember(Name = "logFile")]
        internal FileStream LogFile { get; set; }
	}//end LODFile
}//end namespace Models

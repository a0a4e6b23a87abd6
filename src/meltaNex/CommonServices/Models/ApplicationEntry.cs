/*
 * Has the same member layout and wire names as ApplicationDataEntry. The internal description,
 * version and install date are still serialized because data contract serialization follows
 * DataMember, not member visibility.
 */
using System;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration json model.")]
  [DataContract(Name = "ApplicationEntry")]
  public class ApplicationEntry
  {
    [DataMember(Name = "description")]
    internal string Description { get; set; }

    [DataMember(Name = "name")]
    public string NameExt { get; set; }

    [DataMember(Name = "version")]
    internal string InstalledVersion { get; set; }

    [DataMember(Name = "installedDate")]
    internal string InstalledDate { get; set; }
  }
}

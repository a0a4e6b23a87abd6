/*
 * Describes an installed application for the client configuration JSON model. All four members
 * carry DataMember, so a data contract serializer reads and writes the internal description,
 * version and install date alongside the public name.
 */
using System;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [Obsolete("Functionality moved to inventory library. Still used to maintain ClientConfiguration json model.")]
  [DataContract(Name = "ApplicationDataEntry")]
  public class ApplicationDataEntry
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

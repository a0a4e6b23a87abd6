/*
 * Pairs a user name with an auto-start flag. Both members are internal, yet they are serialized
 * under their DataMember names.
 */
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [DataContract(Name = "AutoStartProperty")]
  public class AutoStartProperty
  {
    [DataMember(Name = "Username")]
    internal string Username { get; set; }

    [DataMember(Name = "AutoStart")]
    internal bool AutoStart { get; set; }
  }
}

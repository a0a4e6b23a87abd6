/*
 * Wraps a list of AutoStartProperty items serialized under the name AutoStartProperty. A newly
 * constructed instance starts with an empty list rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [DataContract(Name = "AutoStartPropertyList")]
  public class AutoStartPropertyList
  {
    [DataMember(Name = "AutoStartProperty")]
    internal List<AutoStartProperty> AutoStartPropertyItems { get; set; } = new List<AutoStartProperty>();
  }
}

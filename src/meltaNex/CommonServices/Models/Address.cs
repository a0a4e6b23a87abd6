/*
 * Holds a postal address as a data contract whose members serialize under the lowercase names
 * street, city, zip and country.
 */
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [DataContract(Name = "Address")]
  public class Address
  {
    [DataMember(Name = "street")]
    public string Street { get; set; }

    [DataMember(Name = "city")]
    public string City { get; set; }

    [DataMember(Name = "zip")]
    public string Zip { get; set; }

    [DataMember(Name = "country")]
    public string Country { get; set; }
  }
}

/*
 * Carries a business relation as a data contract of eleven string members, each serialized under
 * its camel-case name.
 */
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
  [DataContract(Name = "BusinessRelation")]
  public class BusinessRelation
  {
    [DataMember(Name = "salesBranch")]
    public string SalesBranch { get; set; }

    [DataMember(Name = "salesChannel")]
    public string SalesChannel { get; set; }

    [DataMember(Name = "businessType")]
    public string BusinessType { get; set; }

    /// <summary>
    /// Start and end dates are held as plain text, so this class neither parses nor checks them;
    /// the wire value passes through as received.
    /// </summary>
    [DataMember(Name = "businessStartDate")]
    public string BusinessStartDate { get; set; }

    [DataMember(Name = "businessEndDate")]
    public string BusinessEndDate { get; set; }

    [DataMember(Name = "functionalOutletTyp")]
    public string FunctionalOutletTyp { get; set; }

    [DataMember(Name = "agDealerNumber")]
    public string AgDealerNumber { get; set; }

    [DataMember(Name = "localDealerNumber")]
    public string LocalDealerNumber { get; set; }

    [DataMember(Name = "quotaDealerNumber")]
    public string QuotaDealerNumber { get; set; }

    [DataMember(Name = "mainFactoryNumber")]
    public string MainFactoryNumber { get; set; }

    [DataMember(Name = "termsEnd")]
    public string TermsEnd { get; set; }
  }
}

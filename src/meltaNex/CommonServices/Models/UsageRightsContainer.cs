/*
 * Bundles the basic configuration, outlet, distribution partner and package rights into one data
 * contract. The serializer uses the attribute names, so it is read and written as
 * ConfigurationContainer with lowercase member names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    [DataContract(Name = "ConfigurationContainer")]
    public class UsageRightsContainer
    {
        [DataMember(Name = "configBasic")]
        public ConfigurationBasic ConfigurationBasic { get; set; }

        [DataMember(Name = "outlet")]
        public Outlet Outlet { get; set; }

        [DataMember(Name = "distributionPartner")]
        public DistributionPartner DistributionPartner { get; set; }

        [DataMember(Name = "packageRights")]
        public IList<PackageRight> PackageRights { get; set; }
    }
}

/*
 * Describes one installable software state as packages grouped by role: global and local
 * diagnostic data, firmware, system, logistic base and tele service. It also holds SWI data keyed
 * by package type and the packages that became obsolete.
 */
using System.Collections.Generic;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaSoftware
    {
        IEnumerable<IIstaPackage> DiagDataGlobalPackages { get; }

        IEnumerable<IIstaPackage> DiagDataLocalPackages { get; }

        IIstaPackage IcomFirmwarePackage { get; }

        IIstaPackage IcomNextFirmwarePackage { get; }

        IIstaSoftwareInfo Info { get; }

        IEnumerable<IIstaPackage> Packages { get; }

        /// <summary>
        /// Each package type maps to its list of SWI data packages.
        /// </summary>
        IDictionary<PackageTypeBase,List<IIstaPackage>> SwiDataPackagesByPackageType {get;}
        
        IEnumerable<IIstaPackage> SystemPackages { get; }

        IEnumerable<IIstaPackage> ObsoletePackages { get; }

        IIstaPackage LogisticBasePackage { get; }
        
        IIstaPackage TeleServiceSystemPackage {get;}

        /// <summary>
        /// Method form for getting the packages, next to the Packages property.
        /// </summary>
        IEnumerable<IXVIVAN.BelviVex.TricPackaging.Interfaces.IIstaPackage> GetPackages();
    }
}

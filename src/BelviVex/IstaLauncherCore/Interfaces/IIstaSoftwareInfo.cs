/*
 * Version summary of a software installation, per component. It covers product, diagnostic data
 * (global and per culture), firmware, SWI data by package type, logistic base and tele service. It
 * also supports removing a package type's version and recording obsolete packages. Instances
 * compare by value through IEquatable.
 */
using System;
using System.Collections.Generic;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface IIstaSoftwareInfo : IEquatable<IIstaSoftwareInfo>
    {
        IEnumerable<IIstaVersion> DiagDataGlobalVersions { get; }

        IIstaVersion IcomFirmwareVersion { get; }

        IIstaVersion IcomNextFirmwareVersion { get; }

        IIstaVersion LatestDiagDataGlobalVersion { get; }

        ILocalizedIstaVersions LocalDiagDataVersions { get; }

        IIstaVersion ProductVersion { get; }

        IIstaVersion InlineExecutionBreakVersion { get; }

        IEnumerable<IIstaVersion> ProductVersions { get; }

        /// <summary>
        /// Each package type can carry several versions.
        /// </summary>
        IDictionary<PackageTypeBase, IList<IIstaVersion>> SwiDataPackageTypeVersions { get; }

        IIstaVersion LatestSwiDataVersion { get; }

        /// <summary>
        /// Two overloads remove a recorded version, one taking a PackageTypeBase key and the other
        /// an InlinePackageType key.
        /// </summary>
        void RemovePackageVersionFromSoftwareInfo(PackageTypeBase packageType);

        void RemovePackageVersionFromSoftwareInfo(InlinePackageType packageType);

        IEnumerable<IIstaPackage> ObsoletePackages { get; }

        /// <summary>
        /// Replaces or supplies the set later read back through ObsoletePackages.
        /// </summary>
        void SetObsoletePackages(IEnumerable<IIstaPackage> obsoletePackages);

        bool SwiDataLabelIsVisible { get; }
        
        IIstaVersion LogisticBaseVersion { get; }
        
        IIstaVersion TeleServiceProductVersion { get; }
    }
}

/*
 * Declares a package's dependency set: a package group, the packages, the installation meta files,
 * a flag for whether it has items, and an item count.
 */
using System.Collections.Generic;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaDependencyPackage
{
    bool HasItems { get; }
    IIstaPackageGroup IstaPackageGroup { get; }
    IEnumerable<IIstaPackage> IstaPackages { get; }
    int ItemCount { get; }
    IEnumerable<IIstaInstallationMetaFile> IstaInstallationMetaFiles { get; }
}

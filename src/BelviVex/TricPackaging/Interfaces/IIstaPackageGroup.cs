/*
 * Declares a group of packages with a major, minor and patch version and a validity start. The
 * patch number is the only settable member, and ForceUninstall is nullable, so it can be left
 * unset.
 */
using System;
using System.Collections.Generic;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaPackageGroup
{
    IEnumerable<IIstaPackage> IstaPackageList { get; }
    int MajorVersion { get; }
    int MinorVersion { get; }
    int PatchVersion { get; set; }

    DateTime ValidFrom { get; }
        
    bool? ForceUninstall { get; }
    bool ContainsNonTeleService();
    bool ContainsTeleService();
}

/*
 * Declares one package's read-only metadata: name, file name, checksum, target size, cultures,
 * type and version. A package can point to an alternative package and to a dependency set, which
 * lists further packages, so the structure can nest.
 */
using System.Collections.Generic;
using System.Globalization;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaPackage
{
    IIstaPackage AlternativePackage { get; }
    string Checksum { get; }
    IEnumerable<CultureInfo> CultureInfos { get; }
    string Data { get; }
    IIstaDependencyPackage Dependencies { get; }
    string FileName { get; }
    bool InsertPackageIntoJSONString { get; }
    bool IsRequired { get; }
    string PackageName { get; }
    IIstaPackageType Type { get; }
    long TargetSize { get; }
    IIstaVersion Version { get; }
}

/*
 * Picks which update packages to install from a candidate set and decides whether a single package
 * is newer than the installed software. Each package is classified by Type.Value (or
 * Type.InlineType) and ranked by comparing Version values. Full-plus-delta families keep either
 * the newest full package plus the deltas above it, or everything at or above the oldest full
 * package. Localized diagnosis data is handled per culture: GetDiagDataVersions builds a
 * culture-to-version collection, GetNewLocalDataPackages filters packages against one, and
 * IsNewPackage reuses that filter for localized types. The only shared state is the read-only list
 * of SWI package types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal static class IstaSoftwareHelper
    {
        #region Private Fields

        /// <summary>
        /// Whitelist used by GetNewestSwiPackagesGroupedByPackageTypeBase; packages whose
        /// Type.Value is not one of these four are dropped there.
        /// </summary>
        private static readonly List<PackageTypeBase> swiDataPackageTypes = new List<PackageTypeBase>
        {
            PackageTypeBase.SwiData,
            PackageTypeBase.SwiDataDelta,
            PackageTypeBase.SwiDataMR,
            PackageTypeBase.SwiDataRSU,
        };

        #endregion Private Fields

        #region Internal Methods

        /// <summary>
        /// Records one version per package under the first culture it lists, so a package listing
        /// de-DE then en-US is stored only under de-DE. Packages with no cultures are logged and
        /// skipped. Null or empty input returns an empty, unsorted collection.
        /// </summary>
        internal static ILocalizedIstaVersions GetDiagDataVersions(IEnumerable<IIstaPackage> localizedDiagPackages)
        {
            var diagDataVersions = new LocalizedIstaVersions();

            if (localizedDiagPackages != null && localizedDiagPackages.Any())
            {
                foreach (var package in localizedDiagPackages)
                {
                    var cultureInfo = package.CultureInfos != null ? package.CultureInfos.FirstOrDefault() : null;
                    if (cultureInfo != null)
                    {
                        diagDataVersions.Add(cultureInfo, package.Version);
                    }
                    else
                    {
                        TricLogger.Warning("IstaSoftwareHelper.GetDiagDataVersions", "No culture info specified for package '{0}'!", new object[] { package.FileName });
                    }
                }

                diagDataVersions.Sort();
                return diagDataVersions;
            }

            return diagDataVersions;
        }

        /// <summary>
        /// Keeps packages that are newer than the installed version for at least one of their
        /// cultures. A null version collection returns the input unchanged, and a null package
        /// sequence returns null. A package is added once per culture it beats, so one covering two
        /// outdated cultures appears twice; IsNewPackage only checks Any(), so that does not matter
        /// there.
        /// </summary>
        internal static IEnumerable<IIstaPackage> GetNewLocalDataPackages(ILocalizedIstaVersions currentLocalDiagDataVersions, IEnumerable<IIstaPackage> diagDataLocalPackages)
        {
            if (currentLocalDiagDataVersions == null)
            {
                return diagDataLocalPackages;
            }

            if (diagDataLocalPackages == null)
            {
                return null;
            }

            var packages = new List<IIstaPackage>();

            foreach (var diagDataLocalPackage in diagDataLocalPackages)
            {
                var cultureInfos = diagDataLocalPackage.CultureInfos;
                if (cultureInfos != null)
                {
                    foreach (var cultureInfo in cultureInfos)
                    {
                        var currentLocalDiagDataVersion = currentLocalDiagDataVersions.GetVersionByCulture(cultureInfo);
                        if (IsNewer(diagDataLocalPackage.Version, currentLocalDiagDataVersion))
                        {
                            packages.Add(diagDataLocalPackage);
                        }
                    }
                }
            }

            return packages;
        }
        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Returns the newest full localized package that contains the culture, followed by its
        /// deltas in ascending version. Example: main 3.0 with deltas 2.5, 3.1 and 3.2 gives [3.0,
        /// 3.1, 3.2]. With no main package, every delta for the culture is returned in input order,
        /// unsorted and unfiltered.
        /// </summary>
        private static IEnumerable<IIstaPackage> GetNewestDiagDataLocalPackagesForCulture(CultureInfo cultureInfo, IEnumerable<IIstaPackage> packages)
        {
            var istaPackages = new List<IIstaPackage>();

            var mainPackage = packages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.DiagnoseLocalizedData
                    && iistaPackage.CultureInfos != null
                    && iistaPackage.CultureInfos.Contains(cultureInfo))
                .OrderByDescending(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();

            var deltaPackages = packages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.DiagnoseLocalizedDataDelta
                    && iistaPackage.CultureInfos != null
                    && iistaPackage.CultureInfos.Contains(cultureInfo));
            if (mainPackage != null)
            {
                istaPackages.Add(mainPackage);

                // Add deltas only if package is newer than main package
                deltaPackages = deltaPackages
                    .Where(iistaPackage => iistaPackage.Version.CompareTo(mainPackage.Version) > 0)
                    .OrderBy(iistaPackage => iistaPackage.Version);
            }

            istaPackages.AddRange(deltaPackages);

            return istaPackages;
        }

        /// <summary>
        /// Collects the distinct cultures of all localized full and delta packages, then appends
        /// each culture's result in order of culture Name. The output is therefore grouped, for
        /// example de-DE entries before en-US entries. A package covering several cultures can
        /// appear in several groups.
        /// </summary>
        internal static IEnumerable<IIstaPackage> GetNewestDiagDataLocalPackages(IEnumerable<IIstaPackage> packages)
        {
            if (packages == null)
            {
                return null;
            }

            ISet<CultureInfo> cultureInfos = new HashSet<CultureInfo>();
            foreach (var package in packages
                .Where(iistaPackage => (iistaPackage.Type.Value == PackageTypeBase.DiagnoseLocalizedData || iistaPackage.Type.Value == PackageTypeBase.DiagnoseLocalizedDataDelta)
                    && iistaPackage.CultureInfos != null))
            {
                cultureInfos.UnionWith(package.CultureInfos);
            }

            var istaPackages = new List<IIstaPackage>();
            // Ordering by Name keeps the output stable, because HashSet enumeration order is not
            // defined.
            foreach (var cultureInfo in cultureInfos.OrderBy(culture => culture.Name))
            {
                istaPackages.AddRange(GetNewestDiagDataLocalPackagesForCulture(cultureInfo, packages));
            }

            return istaPackages;
        }

        /// <summary>
        /// Returns the highest-version package of exactly this type, or null if there is none. LINQ
        /// throws on a null sequence.
        /// </summary>
        internal static IIstaPackage GetNewestPackage(IEnumerable<IIstaPackage> packages, PackageTypeBase packageType)
        {
            return packages
                .Where(iistaPackage => iistaPackage.Type.Value == packageType)
                .OrderByDescending(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Same as GetNewestPackage, but matches on Type.InlineType instead of Type.Value.
        /// </summary>
        internal static IIstaPackage GetNewestInlinePackage(IEnumerable<IIstaPackage> packages, InlinePackageType packageType)
        {
            return packages
                .Where(iistaPackage => iistaPackage.Type.InlineType == packageType)
                .OrderByDescending(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns true when both are null and false when only one is. Otherwise the sequences are
        /// compared element by element with default equality, so order matters: [1, 2] and [2, 1]
        /// are not equal.
        /// </summary>
        public static bool AreVersionsEqual(IEnumerable<IIstaVersion> thisVersions, IEnumerable<IIstaVersion> otherVersions)
        {
            if (thisVersions != null)
            {
                return otherVersions != null
                    && thisVersions.SequenceEqual(otherVersions);
            }

            return otherVersions == null;
        }

        /// <summary>
        /// Compares the package version with the installed version field that matches its type. A
        /// null package throws. Missing software info counts as new. Any type not listed in the
        /// switch returns false.
        /// </summary>
        internal static Boolean IsNewPackage(IIstaPackage istaPackage, IIstaSoftwareInfo currentSoftwareInfo)
        {
            if (istaPackage == null)
            {
                throw new ArgumentNullException(nameof(istaPackage));
            }

            if (currentSoftwareInfo == null)
            {
                return true; // If info is not available, we assume the package is new
            }

            switch (istaPackage.Type.Value)
            {
                case PackageTypeBase.IcomFirmware:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.IcomFirmwareVersion);

                case PackageTypeBase.IcomFirmwareNext:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.IcomNextFirmwareVersion);

                case PackageTypeBase.DiagnoseData:
                case PackageTypeBase.DiagnoseDataDelta:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.LatestDiagDataGlobalVersion);

                case PackageTypeBase.DiagnoseLocalizedData:
                case PackageTypeBase.DiagnoseLocalizedDataDelta:
                    // The package is wrapped in a one-element array so the per-culture filter can
                    // be reused. The result is true if the package is newer for any of its
                    // cultures. A null LocalDiagDataVersions returns the array itself, so the
                    // result is true.
                    return GetNewLocalDataPackages(currentSoftwareInfo.LocalDiagDataVersions, new[] { istaPackage }).Any();

                case PackageTypeBase.SwiData:
                case PackageTypeBase.SwiDataDelta:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.LatestSwiDataVersion);

                case PackageTypeBase.SwiDataMR:
                case PackageTypeBase.SwiDataRSU:
                    // MR and RSU installed versions are stored per type as a collection, and the
                    // highest one is used. A missing key gives a null current version.
                    IIstaVersion otherVersion = currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(istaPackage.Type.Value) ?
                        currentSoftwareInfo.SwiDataPackageTypeVersions[istaPackage.Type.Value].OrderByDescending(version => version).FirstOrDefault() :
                        null;

                    return IsNewer(istaPackage.Version, otherVersion);

                case PackageTypeBase.LogisticBase:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.LogisticBaseVersion);

                case PackageTypeBase.SystemTs:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.TeleServiceProductVersion);

                case PackageTypeBase.SystemPatch:
                case PackageTypeBase.System:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.ProductVersion);
                case PackageTypeBase.InlinePackage:
                    return IsNewer(istaPackage.Version, currentSoftwareInfo.InlineExecutionBreakVersion);
            }

            return false;
        }

        /// <summary>
        /// Requires a strictly greater version, so a version equal to the installed one is not new.
        /// A null target is never newer.
        /// </summary>
        private static bool IsNewer(IComparable<IIstaVersion> target, IIstaVersion current)
        {
            return target != null && target.CompareTo(current) > 0;
        }

        #endregion Private Methods

        /// <summary>
        /// Newest full global diagnosis package plus its newer deltas, using the shared
        /// GetNewestPackages rule.
        /// </summary>
        public static IEnumerable<IIstaPackage> GetNewestDiagDataGlobalPackages(IEnumerable<IIstaPackage> packages)
        {
            return GetNewestPackages(
                packages,
                PackageTypeBase.DiagnoseData,
                PackageTypeBase.DiagnoseDataDelta);
        }

        /// <summary>
        /// Example: full packages 10 and 12 with deltas 11, 13 and 14 give [12, 13, 14]; delta 11
        /// is dropped because it is not above 12. With no full package, all deltas are returned in
        /// input order. A null input returns null.
        /// </summary>
        private static IEnumerable<IIstaPackage> GetNewestPackages(
            IEnumerable<IIstaPackage> packages,
            PackageTypeBase fullPackageType,
            PackageTypeBase deltaPackageType)
        {
            if (packages == null)
            {
                return null;
            }

            var istaPackages = new List<IIstaPackage>();

            var newestFullPackage = packages
                .Where(iistaPackage => iistaPackage.Type.Value == fullPackageType)
                .OrderByDescending(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();

            var deltaPackages = packages.Where(iistaPackage => iistaPackage.Type.Value == deltaPackageType);

            if (newestFullPackage != null)
            {
                istaPackages.Add(newestFullPackage);

                // Add deltas only if package is newer than main package
                deltaPackages = deltaPackages
                    .Where(iistaPackage => iistaPackage.Version.CompareTo(newestFullPackage.Version) > 0)
                    .OrderBy(iistaPackage => iistaPackage.Version);
            }

            istaPackages.AddRange(deltaPackages);

            return istaPackages;
        }

        /// <summary>
        /// Unlike GetNewestPackages, the cutoff is the oldest full SWI package, and it is
        /// inclusive. Example: full 5 and 7 with deltas 4 and 6 give 5, 7 and 6 in input order. The
        /// result is lazy and unsorted, so it is re-evaluated against the input each time it is
        /// enumerated.
        /// </summary>
        public static IEnumerable<IIstaPackage> GetNewestSwiPackages(IEnumerable<IIstaPackage> packages)
        {
            if (packages == null)
            {
                return null;
            }

            var deltaSwiDataPackages = packages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.SwiData || iistaPackage.Type.Value == PackageTypeBase.SwiDataDelta);

            var oldestSwiDataPackage = deltaSwiDataPackages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.SwiData)
                .OrderBy(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();

            if (oldestSwiDataPackage != null)
            {
                return deltaSwiDataPackages
                    .Where(iistaPackage => iistaPackage.Version.CompareTo(oldestSwiDataPackage.Version) >= 0);
            }

            return deltaSwiDataPackages;
        }

        /// <summary>
        /// Filters to the four SWI types, skipping packages with a null Type. A selected MR or RSU
        /// type keeps only that type. A selected SwiData or SwiDataDelta keeps both of those. Null
        /// keeps all four. An empty result returns null rather than an empty dictionary. Example:
        /// selecting SwiDataMR with MR 1, MR 2 and SwiData 3 gives {SwiDataMR: [1, 2]}.
        /// </summary>
        public static IDictionary<PackageTypeBase, List<IIstaPackage>> GetNewestSwiPackagesGroupedByPackageTypeBase(IEnumerable<IIstaPackage> packages, PackageTypeBase? selectedSwiDataType)
        {
            if (packages == null)
            {
                return null;
            }

            var swiPackages = packages
                .Where(iistaPackage => iistaPackage.Type != null && swiDataPackageTypes.Contains(iistaPackage.Type.Value));

            // Comparing the nullable with an enum constant is lifted, so a null selection matches
            // neither inequality and falls through both branches.
            if (selectedSwiDataType != null && selectedSwiDataType != PackageTypeBase.SwiDataDelta && selectedSwiDataType != PackageTypeBase.SwiData)
            {
                swiPackages = swiPackages.Where(iistaPackage => (iistaPackage.Type != null && iistaPackage.Type.Value == selectedSwiDataType));
            }
            else if (selectedSwiDataType != null)
            {
                swiPackages = swiPackages.Where(iistaPackage => (iistaPackage.Type != null && iistaPackage.Type.Value == PackageTypeBase.SwiDataDelta) || (iistaPackage.Type != null && iistaPackage.Type.Value == PackageTypeBase.SwiData));
            }

            if (!swiPackages.Any())
            {
                return null;
            }

            // Each key holds its packages in input order. The lists are materialized here so the
            // delta merge below can modify them.
            var swiPackagesGrouped = swiPackages
                    .GroupBy(iistaPackage => iistaPackage.Type.Value)
                    .ToDictionary(group => group.Key, group => group.ToList());

            // Delta packages are folded into the SwiData group, after any full packages, and the
            // delta key is removed. Callers therefore only see SwiData, SwiDataMR and SwiDataRSU
            // keys.
            if (swiPackagesGrouped.ContainsKey(PackageTypeBase.SwiDataDelta))
            {
                List<IIstaPackage> swiPackagePatches = swiPackagesGrouped[PackageTypeBase.SwiDataDelta];
                if (swiPackagesGrouped.ContainsKey(PackageTypeBase.SwiData))
                {
                    swiPackagesGrouped[PackageTypeBase.SwiData].AddRange(swiPackagePatches);
                }
                else
                {
                    swiPackagesGrouped.Add(PackageTypeBase.SwiData, swiPackagePatches);
                }
                _ = swiPackagesGrouped.Remove(PackageTypeBase.SwiDataDelta);
            }
            return swiPackagesGrouped;
        }

        /// <summary>
        /// Same rule as GetNewestSwiPackages, applied to System and SystemPatch. The oldest System
        /// package is an inclusive cutoff. Without one, every system package and patch is returned
        /// lazily in input order.
        /// </summary>
        public static IEnumerable<IIstaPackage> GetNewestSystemPackages(IEnumerable<IIstaPackage> packages)
        {
            if (packages == null)
            {
                return null;
            }

            var systemPackages = packages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.System || iistaPackage.Type.Value == PackageTypeBase.SystemPatch);

            var oldestSystemDataPackage = systemPackages
                .Where(iistaPackage => iistaPackage.Type.Value == PackageTypeBase.System)
                .OrderBy(iistaPackage => iistaPackage.Version)
                .FirstOrDefault();

            if (oldestSystemDataPackage != null)
            {
                return systemPackages
                    .Where(iistaPackage => iistaPackage.Version.CompareTo(oldestSystemDataPackage.Version) >= 0);
            }

            return systemPackages;
        }
    }
}

/*
 * Holds one snapshot of installed versions: the product, global and localized diagnosis data, SWI
 * data per package type, ICOM firmware, logistic base, teleservice and the inline execution break.
 * The constructor fills it, and the removal methods later clear parts of it in place. The "latest"
 * and product version properties reorder their sequences descending and take the first item.
 * Equals compares the two snapshots field by field and stops at the first difference, while
 * ToString lists only the fields that are set. Because removals change state, what Equals and
 * ToString return depends on which removals ran before.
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
    internal class IstaSoftwareInfo : IEquatable<IIstaSoftwareInfo>, IIstaSoftwareInfo
    {
        /// <summary>
        /// Equals checks these four package types in this order, and only these. Any other key in
        /// SwiDataPackageTypeVersions is ignored when comparing.
        /// </summary>
        private readonly List<PackageTypeBase> packageTypes = new List<PackageTypeBase>
        {
            PackageTypeBase.SwiData,
            PackageTypeBase.SwiDataDelta,
            PackageTypeBase.SwiDataMR,
            PackageTypeBase.SwiDataRSU
        };

        internal IstaSoftwareInfo(IEnumerable<IIstaVersion> productVersions,
            IEnumerable<IIstaVersion> diagDataGlobalVersions,
            IDictionary<PackageTypeBase, List<IIstaVersion>> swiDataVersions,
            ILocalizedIstaVersions localDiagDataVersions,
            IIstaVersion icomFirmwareVersion,
            IIstaVersion icomNextFirmwareVersion,
            IIstaVersion logisticBaseVersion,
            IIstaVersion teleServiceVersion,
            IIstaVersion inlineExecutionBreakVersion)
        {
            // OrderBy is deferred, so the sequence is sorted again each time it is enumerated and
            // follows later changes to the caller's collection. A null argument stays null.
            this.ProductVersions = productVersions?.OrderBy(d => d);
            this.DiagDataGlobalVersions = diagDataGlobalVersions?.OrderBy(d => d);
            this.LocalDiagDataVersions = localDiagDataVersions;
            this.IcomFirmwareVersion = icomFirmwareVersion;
            this.IcomNextFirmwareVersion = icomNextFirmwareVersion;
            this.LogisticBaseVersion = logisticBaseVersion;
            this.TeleServiceProductVersion = teleServiceVersion;
            this.InlineExecutionBreakVersion = inlineExecutionBreakVersion;
            // Entries are copied into a new dictionary, so removing keys later leaves the caller's
            // dictionary untouched. The value lists are still the caller's list objects.
            this.SwiDataPackageTypeVersions = new Dictionary<PackageTypeBase, IList<IIstaVersion>>();
            if (swiDataVersions != null)
            {
                foreach (var swiDataPackageTypeVersion in swiDataVersions)
                {
                    this.SwiDataPackageTypeVersions.Add(swiDataPackageTypeVersion.Key, swiDataPackageTypeVersion.Value);
                }
            }
        }

        public IEnumerable<IIstaVersion> DiagDataGlobalVersions { get; private set; }

        /// <summary>
        /// Returns null when the sequence is null or empty.
        /// </summary>
        public IIstaVersion LatestDiagDataGlobalVersion => this.DiagDataGlobalVersions?.OrderByDescending(iistaVersion => iistaVersion).FirstOrDefault();

        public IIstaVersion IcomFirmwareVersion { get; private set; }

        public IIstaVersion IcomNextFirmwareVersion { get; private set; }

        /// <summary>
        /// Only SwiData and SwiDataDelta are considered, and MR and RSU are skipped. For example,
        /// SwiData [4.40] and SwiDataDelta [4.41] give 4.41. Returns null once the dictionary has
        /// been set to null by a removal.
        /// </summary>
        public IIstaVersion LatestSwiDataVersion => this.SwiDataPackageTypeVersions?
            .Where(kvp => kvp.Key == PackageTypeBase.SwiData || kvp.Key == PackageTypeBase.SwiDataDelta)
            .SelectMany(kvp => kvp.Value).ToList()?.OrderByDescending(ver => ver).FirstOrDefault();

        /// <summary>
        /// Can become null after the last key is removed, which is why readers use null-conditional
        /// access.
        /// </summary>
        public IDictionary<PackageTypeBase, IList<IIstaVersion>> SwiDataPackageTypeVersions { get; private set; }

        public ILocalizedIstaVersions LocalDiagDataVersions { get; private set; }

        /// <summary>
        /// The highest entry of ProductVersions, or null when it is null or empty.
        /// </summary>
        public IIstaVersion ProductVersion => this.ProductVersions?.OrderByDescending(iistaVersion => iistaVersion).FirstOrDefault();

        /// <summary>
        /// Null until SetObsoletePackages is called; nothing else sets it.
        /// </summary>
        public IEnumerable<IIstaPackage> ObsoletePackages { get; private set; }

        public IIstaVersion LogisticBaseVersion { get; private set; }

        public IIstaVersion TeleServiceProductVersion { get; private set; }

        public IIstaVersion InlineExecutionBreakVersion { get; private set; }

        public IEnumerable<IIstaVersion> ProductVersions { get; private set; }

        public bool Equals(IIstaSoftwareInfo other)
        {
            if (other == null)
            {
                return false;
            }

            // Only the highest product version is compared, not the whole list.
            if (this.CompareVersions(this.ProductVersion, other.ProductVersion) != 0)
            {
                return false;
            }

            if (!IstaSoftwareHelper.AreVersionsEqual(this.DiagDataGlobalVersions, other.DiagDataGlobalVersions))
            {
                return false;
            }

            if (this.CompareVersions(this.IcomFirmwareVersion, other.IcomFirmwareVersion) != 0)
            {
                return false;
            }

            if (this.CompareVersions(this.IcomNextFirmwareVersion, other.IcomNextFirmwareVersion) != 0)
            {
                return false;
            }

            // For each type, only the first entry of its list is compared, in list order rather
            // than the highest. A missing key gives a default pair with a null Value, so two
            // missing keys compare equal.
            foreach (var packageType in this.packageTypes)
            {
                if (this.CompareVersions(this.SwiDataPackageTypeVersions?.FirstOrDefault(swiData => swiData.Key == packageType).Value?.FirstOrDefault(),
                    other.SwiDataPackageTypeVersions?.FirstOrDefault(swiData => swiData.Key == packageType).Value?.FirstOrDefault()) != 0)
                {
                    return false;
                }
            }

            if (this.CompareVersions(this.LogisticBaseVersion, other.LogisticBaseVersion) != 0)
            {
                return false;
            }

            if (this.CompareVersions(this.TeleServiceProductVersion, other.TeleServiceProductVersion) != 0)
            {
                return false;
            }

            if (this.CompareVersions(this.InlineExecutionBreakVersion, other.InlineExecutionBreakVersion) != 0)
            {
                return false;
            }

            // When this side has no localized versions, the two are equal only if the other side
            // has none either.
            if (this.LocalDiagDataVersions != null)
            {
                return this.LocalDiagDataVersions.Equals(other.LocalDiagDataVersions);
            }

            return other.LocalDiagDataVersions == null;
        }

        public override string ToString()
        {
            IList<string> traceStrings = new List<string>();
            // A non-null ProductVersion implies at least one product version, which are then all
            // listed in ascending order.
            if (this.ProductVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "ProductVersions: {0}", string.Join(", ", this.ProductVersions.Select(iistaVersion => iistaVersion.ToString()))));
            }
            if (this.TeleServiceProductVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "TeleServiceProductVersion: {0}", this.TeleServiceProductVersion));
            }
            if (this.DiagDataGlobalVersions != null && this.DiagDataGlobalVersions.Any())
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "DiagDataGlobalVersions: [{0}]", string.Join(", ", this.DiagDataGlobalVersions.Select(iistaVersion => iistaVersion.ToString()))));
            }
            if (this.LocalDiagDataVersions != null && this.LocalDiagDataVersions.Any())
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "LocalDiagDataVersions: {0}", this.LocalDiagDataVersions));
            }
            if (this.SwiDataPackageTypeVersions != null && this.SwiDataPackageTypeVersions.Any())
            {
                foreach (var key in this.SwiDataPackageTypeVersions)
                {
                    // Shows only the first version per package type. It uses interpolation, so it
                    // is formatted with the current culture, unlike the other entries.
                    traceStrings.Add($"SwiData-{key.Key}: [{this.SwiDataPackageTypeVersions[key.Key].FirstOrDefault()}]");
                }
            }
            if (this.IcomFirmwareVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "IcomFirmwareVersion: {0}", this.IcomFirmwareVersion));
            }
            if (this.IcomNextFirmwareVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "IcomNextFirmwareVersion: {0}", this.IcomNextFirmwareVersion));
            }
            if (this.LogisticBaseVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "LogisticBaseVersion: [{0}]", this.LogisticBaseVersion));
            }
            if (this.InlineExecutionBreakVersion != null)
            {
                traceStrings.Add(string.Format(CultureInfo.InvariantCulture,
                    "ExecutionBreakVersion: [{0}]", this.InlineExecutionBreakVersion));
            }

            // With nothing set, the result is "[]".
            return string.Format(CultureInfo.InvariantCulture, "[{0}]", string.Join(", ", traceStrings));
        }

        public void RemovePackageVersionFromSoftwareInfo(PackageTypeBase packageType)
        {
            if (this.SwiDataPackageTypeVersions != null && this.SwiDataPackageTypeVersions.ContainsKey(packageType))
            {
                this.SwiDataPackageTypeVersions.Remove(packageType);

                // Nulling the emptied dictionary makes SwiDataLabelIsVisible false and
                // LatestSwiDataVersion null, and ToString skips the SWI entries.
                if (!this.SwiDataPackageTypeVersions.Any())
                {
                    this.SwiDataPackageTypeVersions = null;
                }
            }

            // Full and delta variants clear the same field. Package types without a case here only
            // lose their dictionary entry, if they had one.
            switch (packageType)
            {
                case PackageTypeBase.DiagnoseData:
                case PackageTypeBase.DiagnoseDataDelta:
                    this.DiagDataGlobalVersions = null;
                    break;

                case PackageTypeBase.DiagnoseLocalizedData:
                case PackageTypeBase.DiagnoseLocalizedDataDelta:
                    this.LocalDiagDataVersions = null;
                    break;

                case PackageTypeBase.LogisticBase:
                    this.LogisticBaseVersion = null;
                    break;
            }

            // Logs even when the package type had nothing stored.
            TricLogger.Info(nameof(IstaSoftwareInfo) + "." + nameof(this.RemovePackageVersionFromSoftwareInfo)
                + "()", "stored installed version from package type {0} is removed:", packageType);
        }

        /// <summary>
        /// Only ExecutionBreak clears a value; any other inline type is just logged.
        /// </summary>
        public void RemovePackageVersionFromSoftwareInfo(InlinePackageType packageType)
        {
            if (packageType == InlinePackageType.ExecutionBreak)
            {
                this.InlineExecutionBreakVersion = null;
            }

            TricLogger.Info(nameof(IstaSoftwareInfo) + "." + nameof(this.RemovePackageVersionFromSoftwareInfo)
                + "()", "stored installed version from package type {0} is removed:", packageType);
        }

        public void SetObsoletePackages(IEnumerable<IIstaPackage> obsoletePackages)
        {
            this.ObsoletePackages = obsoletePackages;
        }

        /// <summary>
        /// True only when at least one package type has a non-empty version list, and false when
        /// the dictionary is null.
        /// </summary>
        public bool SwiDataLabelIsVisible => this.SwiDataPackageTypeVersions?.Any(keyValuePair => keyValuePair.Value.Any()) == true;

        /// <summary>
        /// A null left side gives -1 against a non-null right side and 0 against null. A non-null
        /// left side defers to CompareTo, which then handles a null right side. Equals only tests
        /// for non-zero, so the sign matters only to callers that order.
        /// </summary>
        private int CompareVersions(IComparable<IIstaVersion> thisVersion, IIstaVersion otherVersion)
        {
            if (thisVersion != null)
            {
                return thisVersion.CompareTo(otherVersion);
            }
            if (otherVersion != null)
            {
                return -1;
            }
            return 0;
        }
    }
}

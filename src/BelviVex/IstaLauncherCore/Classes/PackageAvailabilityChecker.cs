/*
 * Works out which software packages can be installed from a shared storage folder and the package
 * list returned by the MeltaNex service. GetInstallableSoftware resolves the top-level packages,
 * splits them into system, SWI data and remaining groups, and feeds each package through
 * CollectInstallablePackagesMain. That method calls CollectInstallablePackages, which calls
 * CollectInstallablePackagesForDependencies, which calls back into CollectInstallablePackagesMain,
 * so dependencies are walked recursively into one shared list that is deduplicated by file name.
 * Required packages whose file is missing are recorded in notAvailablePackages, which is reset on
 * each call and then handed to the launcher service for the registry. The result also lists
 * installed localized database packages whose language is no longer subscribed.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal partial class PackageAvailabilityChecker : IPackageAvailabilityChecker
    {
        private readonly IOnlineUpdateMeltaNexService meltaNexService;
        /// <summary>
        /// Built once per checker; ForceUninstall reads its flag, so that value reflects whichever
        /// resolution ran last on this instance.
        /// </summary>
        private readonly MetaDataResolver metaDataResolver;
        /// <summary>
        /// Maps subscription culture names to the specific culture names used for language checks;
        /// built once in the constructor.
        /// </summary>
        private readonly IDictionary<string, string> mappedLanguages;

        private readonly IIstaRegistry istaRegistry;
        /// <summary>
        /// Overwritten by each GetInstallableSoftware call and used at its end to store the
        /// uninstallable package names.
        /// </summary>
        private IIstaLauncherServiceClient istaLauncherService;

        /// <summary>
        /// This list and notAvailablePackages are cleared at the start of each
        /// GetInstallableSoftware call. The properties return these same instances, so callers see
        /// them change on the next call.
        /// </summary>
        private List<string> notPublishedPackages;
        private List<string> notAvailablePackages;
        /// <summary>
        /// The four package types placed in the SWI group, which is resolved after all other
        /// packages.
        /// </summary>
        private List<PackageTypeBase> swiDataPackageTypes = new List<PackageTypeBase>()
        {
            PackageTypeBase.SwiData,
            PackageTypeBase.SwiDataDelta,
            PackageTypeBase.SwiDataMR,
            PackageTypeBase.SwiDataRSU
        };

        internal PackageAvailabilityChecker(IOnlineUpdateMeltaNexService meltaNexService,
            IIstaRegistry istaRegistry)
        {
            // The meltaNexService argument is checked before the language table is built. The
            // istaRegistry argument is checked afterwards, so either null fails construction.
            this.meltaNexService = meltaNexService ?? throw new ArgumentNullException(nameof(meltaNexService));
            this.metaDataResolver = new MetaDataResolver();
            this.mappedLanguages = GetAllMappedLanguages();
            if (istaRegistry == null)
            {
                throw new ArgumentNullException(nameof(istaRegistry));
            }
            this.istaRegistry = istaRegistry;
            this.notAvailablePackages = new List<string>();
            this.notPublishedPackages = new List<string>();
        }

        /// <summary>
        /// Returns the live list, not a copy; its contents are only meaningful after
        /// GetInstallableSoftware has run.
        /// </summary>
        public List<string> NotPublishedPackages
        {
            get
            {
                return this.notPublishedPackages;
            }
        }

        public List<string> NotAvailablePackages
        {
            get
            {
                return this.notAvailablePackages;
            }
        }

        /// <summary>
        /// When true, IsSwiRequired returns true without reading the programming flag from the
        /// registry.
        /// </summary>
        public bool ForceInstallSwiData { get; set; }

        public bool ForceUninstall
        {
            get => this.metaDataResolver.ForceUninstall;
        }

        public IIstaSoftware GetInstallableSoftware(IIstaSoftwareInfo currentSoftwareInfo,
            IIstaLauncherServiceClient istaLauncherService, IIstaVersion desiredVersion = null)
        {
            TricLogger.Debug("PackageAvailabilityChecker.GetInstallableSoftware()", "called");

            // Shared accumulator: every recursive collection step appends to this one list,
            // dependencies ahead of the packages that need them.
            var installablePackages = new List<IIstaPackage>();
            this.istaLauncherService = istaLauncherService;

            this.notAvailablePackages.Clear();
            this.notPublishedPackages.Clear();

            var sharedStoragePath = this.meltaNexService.GetMeltaNexSharedStoragePath();
            var meltaNexIstaPackages = meltaNexService.GetPackageListFromMeltaNex();
            // Version checking is off here; desiredVersion is forwarded so a specific target
            // version can be resolved. A null result ends the call early, so the registry is not
            // updated and null is returned instead of an empty software.
            var istaPackagesOnline = metaDataResolver.RetrieveTopLevelPackages(sharedStoragePath,
                meltaNexIstaPackages, onlineVersionCheck: false, desiredVersion: desiredVersion);
            if (istaPackagesOnline == null)
            {
                TricLogger.Warning("PackageAvailabilityChecker.GetInstallableSoftware", "No software available.");
                return null;
            }

            var aboLanguages = meltaNexService.GetAboLanguages();
            // Deferred LINQ query, so each enumeration creates new CultureInfo objects. A
            // subscribed "de" becomes de-DE through the table; a name not in the table, such as
            // "hu", is passed unchanged to CreateSpecificCulture.
            var specificAboLanguages = aboLanguages.Select((CultureInfo lang) => CultureInfo.CreateSpecificCulture(this.mappedLanguages.ContainsKey(lang.Name) ? this.mappedLanguages[lang.Name] : lang.Name));
            TricLogger.Info("PackageAvailabilityChecker.GetInstallableSoftware", "Subscribed languages: {0}", String.Join(", ", aboLanguages));
            TricLogger.Info("PackageAvailabilityChecker.GetInstallableSoftware", "Subscribed languages to check (specific cultures): {0}", String.Join(", ", specificAboLanguages));

            // separate system packages as they must be installed before any other packages
            var systemPackages = istaPackagesOnline.Where((IIstaPackage istaPackage) =>
            {
                return istaPackage.Type.Value == PackageTypeBase.System ||
                    istaPackage.Type.Value == PackageTypeBase.SystemPatch;
            }).ToList();

            // separate swi packages as they must be installed after any other packages
            var swiPackages = istaPackagesOnline.Where((IIstaPackage istaPackage) =>
            {
                return this.swiDataPackageTypes.Contains(istaPackage.Type.Value);
            }).ToList();

            // remaining packages to be installed
            var remainingPackages = istaPackagesOnline.Where((IIstaPackage istaPackage) =>
            {
                return !systemPackages.Contains(istaPackage) && !swiPackages.Contains(istaPackage);
            }).ToList();

            // True only when the info is non-null, its SWI map is non-null and the map has at
            // least one entry.
            bool existsSwiData = currentSoftwareInfo?.SwiDataPackageTypeVersions?.Any() == true;

            // A swi installation can only be a swi, swi MR or swi RSU
            // if there is no swi data installed, we should ignore the installed swi packages (and install them)
            if (existsSwiData)
            {
                // Uses the first map entry only. With SwiDataMR installed, only SwiDataMR packages
                // remain; with SwiData installed, both SwiData and SwiDataDelta packages remain.
                var installedDataPackage = currentSoftwareInfo.SwiDataPackageTypeVersions.FirstOrDefault().Key;
                swiPackages = swiPackages.Where((IIstaPackage istaPackage) =>
                {
                    return istaPackage.Type.Value == installedDataPackage ||
                        istaPackage.Type.Value == PackageTypeBase.SwiDataDelta &&
                        installedDataPackage == PackageTypeBase.SwiData;
                }).ToList();
            }

            var systemPackagesSorted = systemPackages
                .Where((package) => package.Type.Value != PackageTypeBase.System
                        && package.Type.Value != PackageTypeBase.SystemPatch
                        && package.Type.Value != PackageTypeBase.SystemTs
                        && package.Type.Value != PackageTypeBase.IcomFirmware
                        && package.Type.Value != PackageTypeBase.IcomFirmwareNext)
                .OrderByDescending(package => package.Version)
                .ToList();

            foreach (var systemPackage in systemPackagesSorted)
            {
                CollectInstallablePackagesMain(systemPackage, currentSoftwareInfo, installablePackages, meltaNexIstaPackages, specificAboLanguages);
            }

            // Also drops SystemTs and the two ICOM firmware types, then orders newest version
            // first. This lets a newer package claim its file name and version before an older one
            // is checked by IsPackageInstallable.
            var remainingPackagesSorted = remainingPackages
                .Where((package) =>
                        package.Type.Value != PackageTypeBase.System
                        && package.Type.Value != PackageTypeBase.SystemPatch
                        && package.Type.Value != PackageTypeBase.SystemTs
                        && package.Type.Value != PackageTypeBase.IcomFirmware
                        && package.Type.Value != PackageTypeBase.IcomFirmwareNext)
                .OrderByDescending(package => package.Version)
                .ToList();

            // This loop is outside the try block below, so a missing required package here
            // propagates out of GetInstallableSoftware.
            foreach (var remainingPackage in remainingPackagesSorted)
            {
                CollectInstallablePackagesMain(remainingPackage, currentSoftwareInfo, installablePackages, meltaNexIstaPackages, specificAboLanguages);
            }

            // Offline Installation - it is important to pass the packages in the correct order
            // System > Remaining > SWI
            try
            {
                var preInstallPackages = installablePackages;

                // Sort SWI packages by version descending
                var swiInMetaDataSorted = swiPackages.OrderByDescending(package => package.Version);
                // SWI candidates are tried newest first. A missing package exception is swallowed
                // per package so the remaining SWI packages are still tried; any other exception
                // leaves the loop for the outer handler.
                foreach (var swiInMetaData in swiInMetaDataSorted)
                {
                    try
                    {
                        CollectInstallablePackagesMain(swiInMetaData, currentSoftwareInfo, preInstallPackages, meltaNexIstaPackages, specificAboLanguages);
                    }
                    catch (MissingMeltaNexPackageException)
                    {
                    }
                    catch (MissingPackageException)
                    {
                        // It's OK when only SWI packages are skipped.
                    }
                }

                foreach (var installablePackage in preInstallPackages)
                {
                    AddPackageIfNotContains(installablePackage, installablePackages);
                }
            }
            catch (Exception e)
            {
                // Packages added before the exception stay in installablePackages, because the
                // list is changed in place. A swallowed exception therefore still returns that
                // partial selection.
                if (!IsSwiRequired() && (e is MissingMeltaNexPackageException || e is MissingPackageException))
                {
                    var skippedPackages = swiPackages.OrderByDescending(x => x.Version);
                    foreach (var skippedPackage in skippedPackages)
                    {
                        TricLogger.Warning(
                            "PackageAvailabilityChecker.CollectInstallablePackages",
                            "Package '{0}' (Filename: {1}) will be skipped due to disabled Programming Flag",
                            skippedPackage.PackageName, skippedPackage.FileName);
                    }
                    // Ignore following exceptions, since they are OK when only SWI packages are skipped in case swi programming is disabled.
                }
                else if (e is UnresolvedMetaDataException && (currentSoftwareInfo == null || currentSoftwareInfo.SwiDataPackageTypeVersions.Any(entry =>
                {
                    return entry.Key == PackageTypeBase.SwiData && !currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(PackageTypeBase.SwiDataMR) && !currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(PackageTypeBase.SwiDataRSU);
                })))
                {
                    // Remaining dependencies, which couldn't be resolved, are OK due to skipped swi packages.
                }
                else
                {
                    TricLogger.ErrorException("PackageAvailabilityChecker.CollectInstallablePackages()", e);
                    throw;
                }
            }

            // Compared against the specific cultures, so a subscription "de" keeps an installed
            // de-DE database.
            var obsoleteLanguagePackages = GetObsoleteLanguagePackages(currentSoftwareInfo, specificAboLanguages);

            // A null service only logs an error; the software is still returned, but the
            // uninstallable lists are not stored.
            if (this.istaLauncherService == null)
            {
                TricLogger.Error("PackageAvailabilityChecker.GetInstallableSoftware()", "IstaLauncherService is null.");
            }
            else
            {
                this.istaLauncherService.SetUninstallablePackagesInRegistry(notAvailablePackages, notPublishedPackages);
            }

            // Returns the same list instance that the collection steps filled.
            return new IstaSoftware(installablePackages, true, null, obsoleteLanguagePackages);
        }

        public IEnumerable<IIstaVersion> GetInstallableSoftwareList(IIstaSoftwareInfo currentSoftwareInfo,
            IIstaLauncherServiceClient istaLauncherService)
        {
            TricLogger.Debug("PackageAvailabilityChecker.GetInstallableSoftwareList()", "called");

            var sharedStoragePath = meltaNexService.GetMeltaNexSharedStoragePath();
            var meltaNexIstaPackages = meltaNexService.GetPackageListFromMeltaNex();
            // Unlike GetInstallableSoftware, this resolves with the online version check enabled
            // and no target version.
            var istaPackagesOnline = metaDataResolver.RetrieveTopLevelPackages(sharedStoragePath,
                meltaNexIstaPackages, onlineVersionCheck: true);
            if (istaPackagesOnline == null)
            {
                TricLogger.Warning("PackageAvailabilityChecker.GetInstallableSoftwareList", "No software available.");
                return new List<IIstaVersion>();
            }

            var versions = new List<IIstaVersion>();

            // Every top-level package whose version differs from the installed product version is
            // listed, so two packages with the same version yield that version twice.
            foreach (IIstaPackage istaPackage in istaPackagesOnline)
            {
                if (!istaPackage.Version.Equals(currentSoftwareInfo.ProductVersion))
                {
                    versions.Add(istaPackage.Version);
                }
            }

            return versions;
        }

        public IIstaPackage GetIstalledPackage(IIstaSoftwareInfo currentSoftwareInfo)
        {
            TricLogger.Debug("PackageAvailabilityChecker.GetInstallableSoftware()", "called");

            var sharedStoragePath = meltaNexService.GetMeltaNexSharedStoragePath();
            var meltaNexIstaPackages = meltaNexService.GetPackageListFromMeltaNex();
            // The tuple pairs the resolved installed package with its MeltaNex list entry; the
            // entry's checksum is copied onto the package before it is returned.
            var istaPackagesInstalled = metaDataResolver.RetrieveIstalledPackage(currentSoftwareInfo, sharedStoragePath, meltaNexIstaPackages);
            EnrichPackageWithMeltaNexInformation(istaPackagesInstalled.Item1, istaPackagesInstalled.Item2);
            return istaPackagesInstalled.Item1;
        }

        /// <summary>
        /// Deduplication is by file name ignoring case, so two package objects with the same file
        /// name count as one. A null list is a no-op.
        /// </summary>
        private static void AddPackageIfNotContains(IIstaPackage package, IList<IIstaPackage> targetList)
        {
            if (targetList == null)
                return;

            if (!ContainsPackageWithSameFileName(package, targetList))
            {
                targetList.Add(package);
            }
        }

        private static bool ContainsPackageWithSameFileName(IIstaPackage package, IEnumerable<IIstaPackage> packages)
        {
            return packages != null && packages.Any(item => string.Equals(item.FileName, package.FileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only the concrete IstaPackage type receives the checksum; other implementations are
        /// returned unchanged.
        /// </summary>
        private static void EnrichPackageWithMeltaNexInformation(IIstaPackage package, IILeanPackage meltaNexPackage)
        {
            if (package is IstaPackage concretePackage)
            {
                concretePackage.Checksum = meltaNexPackage.CheckSum;
            }
        }

        /// <summary>
        /// Matches by file name ignoring case and returns null when there is no entry, which
        /// CollectInstallablePackages treats as not available.
        /// </summary>
        private static IILeanPackage FindIstaPackageInMeltaNexPackageList(IIstaPackage istaPackage, IEnumerable<IILeanPackage> meltaNexIstaPackages)
        {
            return meltaNexIstaPackages.FirstOrDefault(item => string.Equals(item.FileName, istaPackage.FileName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Group members come before the direct dependencies, and that order is the order they are
        /// resolved in. A null argument gives an empty list rather than null.
        /// </summary>
        private static IEnumerable<IIstaPackage> GetDependentIstaPackages(IIstaDependencyPackage dependencies)
        {
            var dependentPackages = new List<IIstaPackage>();

            if (dependencies == null)
                return dependentPackages;

            if (dependencies.IstaPackageGroup != null && dependencies.IstaPackageGroup.IstaPackageList != null)
            {
                dependentPackages.AddRange(dependencies.IstaPackageGroup.IstaPackageList);
            }

            if (dependencies.IstaPackages != null)
            {
                dependentPackages.AddRange(dependencies.IstaPackages);
            }

            return dependentPackages;
        }

        /// <summary>
        /// Only checks that a file exists at the combined path; the file's contents and checksum
        /// are not examined.
        /// </summary>
        private static bool IsPackageAvailableOnSharedStorage(string sharedStoragePath, IIstaPackage package)
        {
            var packageFilePath = Path.Combine(sharedStoragePath, package.FileName);

            return File.Exists(packageFilePath);
        }

        /// <summary>
        /// A package qualifies only if its file name is not yet selected and IsNewPackage accepts
        /// it against the installed info. IsNewPackage must then also accept it against the info of
        /// a software built from the current selection, so an older package is rejected once a
        /// newer one of the same kind is selected.
        /// </summary>
        private static bool IsPackageInstallable(IIstaPackage package, IIstaSoftwareInfo currentSoftwareInfo, IEnumerable<IIstaPackage> installablePackages)
        {
            if (package == null || installablePackages == null)
            {
                return false;
            }

            if (ContainsPackageWithSameFileName(package, installablePackages))
            {
                return false;
            }

            if (!IstaSoftwareHelper.IsNewPackage(package, currentSoftwareInfo))
            {
                return false;
            }

            IstaSoftware istaSoftware = new IstaSoftware(installablePackages, true, null);
            bool newerThanCurrentSelection = IstaSoftwareHelper.IsNewPackage(package, istaSoftware.Info);
            return newerThanCurrentSelection;
        }

        private void CollectInstallablePackages(IIstaPackage package, IIstaSoftwareInfo installedSoftwareInfo,
            IList<IIstaPackage> installablePackages, IEnumerable<IILeanPackage> meltaNexIstaPackages,
            IEnumerable<CultureInfo> specificAboLanguages)
        {
            // Rejected packages return silently without recording anything or throwing.
            if (!IsPackageInstallable(package, installedSoftwareInfo, installablePackages))
            {
                return;
            }

            // Must run before IsRequired is read further down, because that flag decides whether a
            // failure is ignored or thrown.
            MarkPackageAsRequiredIfNecessary(package, specificAboLanguages);

            // Inline packages are added without resolving dependencies, looking them up in the
            // online list or checking shared storage.
            if (package.Type.Value == PackageTypeBase.InlinePackage)
            {
                installablePackages.Add(package);
                return;
            }

            // The dependency exception is held rather than rethrown at once, so the package's own
            // availability can be checked first and the file-missing case reported.
            Exception exceptionDuringDependencyResolution = null;
            try
            {
                CollectInstallablePackagesForDependencies(package, installedSoftwareInfo, installablePackages, meltaNexIstaPackages, specificAboLanguages);
            }
            catch (Exception exception)
            {
                exceptionDuringDependencyResolution = exception;
            }

            var meltaNexPackage = FindIstaPackageInMeltaNexPackageList(package, meltaNexIstaPackages);
            var sharedStoragePath = meltaNexService.GetMeltaNexSharedStoragePath();
            var isPackageAvailableOnSharedStorage = IsPackageAvailableOnSharedStorage(sharedStoragePath, package);

            // All three conditions must hold. Because dependencies were collected first, they
            // already sit in the list ahead of this package.
            if ((exceptionDuringDependencyResolution == null) && (meltaNexPackage != null) && isPackageAvailableOnSharedStorage)
            {
                EnrichPackageWithMeltaNexInformation(package, meltaNexPackage);
                AddPackageIfNotContains(package, installablePackages);
                TricLogger.Debug("PackageAvailabilityChecker.CollectInstallablePackages", "Package '{0}' (Filename: {1}) is installable", package.PackageName, package.FileName);
            }
            else
            {
                // An optional package that fails is dropped quietly, together with any held
                // dependency exception; dependencies added before the failure stay in the list.
                if (!package.IsRequired)
                {
                    TricLogger.Debug("PackageAvailabilityChecker.CollectInstallablePackages", "Package '{0}' (Filename: {1}) is not installable but is not required.", package.PackageName, package.FileName);
                    return;
                }

                // A missing file takes precedence over a dependency error: the name is recorded
                // once, compared ignoring case, and MissingPackageException is thrown.
                if (!isPackageAvailableOnSharedStorage)
                {
                    TricLogger.Error("PackageAvailabilityChecker.IsPackageAvailableOnSharedStorage", "Package '{0}' (Filename: {1}) could not be found on the shared storage '{2}'.",
                        package.PackageName, package.FileName, sharedStoragePath);

                    if (notAvailablePackages != null)
                    {
                        if (!notAvailablePackages.Any(packageName => string.Equals(packageName, package.PackageName, StringComparison.OrdinalIgnoreCase)))
                        {
                            notAvailablePackages.Add(package.PackageName);
                        }
                    }

                    throw new MissingPackageException(package);
                }

                // Reached when the file exists but the dependencies failed or the package is
                // absent from the online list. In that second case the package is reported as missing.
                throw exceptionDuringDependencyResolution ?? new MissingPackageException(package);
            }
        }

        /// <summary>
        /// SwiData and SwiDataDelta share the SwiData registry version; any other type gives false.
        /// Otherwise the result is true only for a non-null, valid version.
        /// </summary>
        private bool IsCurrentSwiDataInstallationTheSame(PackageTypeBase packageType)
        {
            IIstaVersion version;
            switch (packageType)
            {
                case PackageTypeBase.SwiData:
                case PackageTypeBase.SwiDataDelta:
                    version = this.istaRegistry.GetSwiDataVersion();
                    break;
                case PackageTypeBase.SwiDataMR:
                    version = this.istaRegistry.GetSwiDataMRVersion();
                    break;
                case PackageTypeBase.SwiDataRSU:
                    version = this.istaRegistry.GetSwiDataRSUVersion();
                    break;
                default:
                    return false;
            }

            return version != null && version.IsValid;
        }

        private void CollectInstallablePackagesForDependencies(IIstaPackage package, IIstaSoftwareInfo currentSoftwareInfo,
            IList<IIstaPackage> installablePackages, IEnumerable<IILeanPackage> meltaNexIstaPackages,
            IEnumerable<CultureInfo> specificAboLanguages)
        {
            var dependencies = package.Dependencies;
            if (dependencies == null || !dependencies.HasItems)
            {
                return;
            }

            // Any unresolved meta file stops resolution of this package before its other
            // dependencies are visited. The exception carries only the file names, not full paths.
            if (dependencies.IstaInstallationMetaFiles != null && dependencies.IstaInstallationMetaFiles.Any())
            {
                var issuedMetaDataPackages = dependencies.IstaInstallationMetaFiles.Select(metaFile => Path.GetFileName(metaFile.FilePath));
                TricLogger.Warning("PackageAvailabilityChecker.CollectInstallablePackagesForDependencies", "Package '{0}' (Filename: {1}) has unresolved dependencies: {2}",
                    package.PackageName, package.FileName, String.Join(",", issuedMetaDataPackages));
                throw new UnresolvedMetaDataException(issuedMetaDataPackages);
            }

            // Each dependency goes through the full alternative-aware path, so recursion continues
            // to any depth.
            foreach (var dependentPackage in GetDependentIstaPackages(dependencies))
            {
                CollectInstallablePackagesMain(dependentPackage, currentSoftwareInfo, installablePackages, meltaNexIstaPackages, specificAboLanguages);
            }
        }

        private void CollectInstallablePackagesMain(IIstaPackage package, IIstaSoftwareInfo currentSoftwareInfo,
            IList<IIstaPackage> installablePackages, IEnumerable<IILeanPackage> meltaNexIstaPackages,
            IEnumerable<CultureInfo> specificAboLanguages)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            // Candidates are the package, then its alternative if one is set; the first candidate
            // that resolves without an exception wins.
            IEnumerable<IIstaPackage> requestedPackages = package.AlternativePackage != null
                ? new[] { package, package.AlternativePackage }
                : new[] { package };
            // Applies when software info is null or none of SwiData, SwiDataMR and SwiDataRSU is
            // installed, and the package is one of the four SWI types.
            if ((currentSoftwareInfo == null
                || (!currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(PackageTypeBase.SwiData)
                && !currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(PackageTypeBase.SwiDataMR)
                && !currentSoftwareInfo.SwiDataPackageTypeVersions.ContainsKey(PackageTypeBase.SwiDataRSU)))
                && (package.Type.Value == PackageTypeBase.SwiData
                || package.Type.Value == PackageTypeBase.SwiDataDelta
                || package.Type.Value == PackageTypeBase.SwiDataMR
                || package.Type.Value == PackageTypeBase.SwiDataRSU))
            {
                // When no SwiData is installed yet and a SwiData package is requested, try the alternative package first.
                requestedPackages = requestedPackages.Reverse();
            }

            var exceptions = new List<Exception>();
            // Each failed candidate can leave its already resolved dependencies in
            // installablePackages before the next candidate is tried.
            var queue = new Queue<IIstaPackage>(requestedPackages);
            while (queue.Count > 0)
            {
                var currentPackage = queue.Dequeue();
                try
                {
                    CollectInstallablePackages(currentPackage, currentSoftwareInfo, installablePackages, meltaNexIstaPackages, specificAboLanguages);

                    foreach (var installablePackage in installablePackages)
                    {
                        if (IsPackageInstallable(installablePackage, currentSoftwareInfo, installablePackages))
                        {
                            AddPackageIfNotContains(installablePackage, installablePackages);
                        }
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);

                    // After the last candidate fails, an UnresolvedMetaDataException from any
                    // candidate is preferred over the latest error. Example: package A fails
                    // unresolved and alternative B fails missing, so A's exception is thrown; if
                    // both fail missing, B's is thrown.
                    if (queue.Count == 0)
                    {
                        throw exceptions.FirstOrDefault((Exception exception) => exception is UnresolvedMetaDataException) ?? ex;
                    }

                    continue;
                }

                // Reached only after a candidate succeeds, so the alternative is not tried once
                // the primary resolves.
                break;
            }
        }

        private static IEnumerable<IIstaPackage> GetObsoleteLanguagePackages(IIstaSoftwareInfo currentSoftwareInfo, IEnumerable<CultureInfo> aboLanguages)
        {
            // Returns null, not an empty sequence, for null inputs and also when there are no
            // localized versions.
            if (currentSoftwareInfo == null || aboLanguages == null)
            {
                return null;
            }

            if (currentSoftwareInfo.LocalDiagDataVersions is LocalizedIstaVersions localizedIstaVersions && localizedIstaVersions.Any<ICultureSpecificVersionInfo>())
            {
                IList<IIstaPackage> redundantPackages = new List<IIstaPackage>();

                // Set difference by CultureInfo equality: with de-DE and fr-FR installed and only
                // de-DE subscribed, one package named "ISTA Database fr-FR" is produced.
                var languagesToDel = new HashSet<CultureInfo>(localizedIstaVersions.Cultures);
                languagesToDel.ExceptWith(aboLanguages);

                foreach (var language in languagesToDel)
                {
                    // Builds a package description that is not read from metadata; its name
                    // doubles as the file name and its version is copied from the installed
                    // version for that culture.
                    IstaPackage localizedDataPackage = new IstaPackage();
                    localizedDataPackage.PackageName = localizedDataPackage.FileName = String.Format("{0} {1}", "ISTA Database", language.Name);
                    localizedDataPackage.PackageType = new IstaPackageType()
                    {
                        XmlValue = "DIAGNOSE_LOCALIZED_DATA"
                    };
                    var version = localizedIstaVersions.GetVersionByCulture(language);
                    localizedDataPackage.MajorVersion = version.Major;
                    localizedDataPackage.MinorVersion = version.Minor;
                    localizedDataPackage.PatchVersion = version.Patch;
                    localizedDataPackage.Revision = version.Revision;
                    localizedDataPackage.Cultures = new string[] { language.Name };
                    redundantPackages.Add(localizedDataPackage);
                }

                return redundantPackages;
            }

            return null;
        }

        /// <summary>
        /// Keys are matched against CultureInfo.Name using the dictionary's default case-sensitive
        /// comparer, so only names spelled exactly as listed are mapped.
        /// </summary>
        private static IDictionary<string, string> GetAllMappedLanguages()
        {
            return new Dictionary<string, string>
            {
                { "en-GB", "en-GB" },
                { "de", "de-DE" },
                { "cs", "cs-CZ" },
                { "el", "el-GR" },
                { "en-US", "en-US" },
                { "es", "es-ES" },
                { "pl", "pl-PL" },
                { "pt", "pt-PT" },
                { "ru", "ru-RU" },
                { "sv", "sv-SE" },
                { "th", "th-TH" },
                { "tr", "tr-TR" },
                { "nl", "nl-NL" },
                { "ko", "ko-KR" },
                { "ja", "ja-JP" },
                { "fr", "fr-FR" },
                { "it", "it-IT" },
                { "zh-CN", "zh-CN" },
            };
        }

        private bool IsSwiRequired()
        {
            // ForceInstallSwiData overrides the registry. A null flag from the registry counts as
            // not required.
            var programmingEnabled = ForceInstallSwiData ? true : this.istaRegistry.GetProgrammingEnabled();
            return programmingEnabled.HasValue && programmingEnabled.Value;
        }
    }
}

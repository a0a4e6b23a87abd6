/*
 * Finds the ista meta XML files in a shared storage folder, keeps only those that also appear in a
 * supplied MeltaNex package list, verifies their MD5 checksums and deserializes each into an ista
 * package group. RetrieveTopLevelPackages then reduces those groups to the packages to offer:
 * either one system package per group for a quick online check, or the distinct packages of the
 * newest main and newest tele service groups, optionally narrowed to a desired version.
 * RetrieveIstalledPackage uses the same files to find the package matching the installed product
 * version, paired with its MeltaNex entry. Both public paths go through GetReleasedXmlMetaFiles
 * and then CheckMetaDataXml before deserializing, so a missing folder, no released meta files or a
 * bad checksum ends the call with an exception. The packaging manager and registry are created
 * once in the constructor and reused by every call.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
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
    using System.Text;

    /// <summary>
    /// Provides information about ista releases.
    /// </summary>
    internal class MetaDataResolver
    {
        /// <summary>
        /// The tric packaging manager
        /// </summary>
        private readonly TricPackagingManager tricPackagingManager;

        #region Private fields

        /// <summary>
        /// The ista registry
        /// </summary>
        private IIstaRegistry istaRegistry;

        /// <summary>
        /// The installed Ista version info
        /// </summary>
        private IIstaSoftwareInfo currentInfo;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="MetaDataResolver"/> class.
        /// </summary>
        public MetaDataResolver()
        {
            // One packaging manager instance serves every later deserialization call on this
            // resolver.
            this.tricPackagingManager = new TricPackagingManager();
            this.istaRegistry = new IstaRegistry();
            // The installed software info is read from the registry once, when the resolver is
            // built, and is not refreshed later.
            this.currentInfo = this.istaRegistry.GetIstaSoftwareInfo();
        }

        #region Public properties

        /// <summary>
        /// Gets or sets a value indicating whether [force uninstall].
        /// </summary>
        /// <value>
        /// <c>true</c> if [force uninstall]; otherwise, <c>false</c>.
        /// </value>
        public bool ForceUninstall { get; set; }

        /// <summary>
        /// Retrieves the top level packages to update from all groups.
        /// </summary>
        /// <returns>
        /// The ista package list.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">
        /// sharedStoragePath
        /// or
        /// meltaNexIstaPackages
        /// </exception>
        /// <exception cref="MissingMetaDataException"></exception>
        public IEnumerable<IIstaPackage> RetrieveTopLevelPackages(string sharedStoragePath, IEnumerable<IILeanPackage> meltaNexIstaPackages, bool onlineVersionCheck = false, IIstaVersion desiredVersion = null)
        {
            if (sharedStoragePath == null)
            {
                // Guarding here means a null path fails with a named argument instead of deeper
                // inside Directory.GetFiles.
                throw new ArgumentNullException(nameof(sharedStoragePath));
            }

            if (meltaNexIstaPackages == null)
            {
                throw new ArgumentNullException(nameof(meltaNexIstaPackages));
            }

            // Keys are full paths of meta files on the share and values are their matching
            // MeltaNex entries; files without a MeltaNex entry are already dropped.
            var metaFilesAndMeltaNexPackages = GetReleasedXmlMetaFiles(sharedStoragePath, meltaNexIstaPackages);

            // Retrieve
            if ((metaFilesAndMeltaNexPackages == null) || !metaFilesAndMeltaNexPackages.Any())
            {
                // An empty result covers both an empty folder and a folder whose meta files are
                // all missing from the MeltaNex list.
                throw new MissingMetaDataException();
            }

            // The meta file path is kept next to each group only so the debug log can name the
            // file each group came from.
            IList<Tuple<string, IIstaPackageGroup>> istaPackageGroups = new List<Tuple<string, IIstaPackageGroup>>();
            foreach (var entry in metaFilesAndMeltaNexPackages)
            {
                // The checksum is verified before deserializing, so one corrupted meta file aborts
                // the whole retrieval with FileIntegrityException.
                this.CheckMetaDataXml(entry.Key, entry.Value);
                // Along with the current file, the full set of released meta file paths is handed
                // to the deserializer.
                var packageGroup = this.tricPackagingManager.DeserializeIstaPackageStructure(entry.Key, metaFilesAndMeltaNexPackages.Keys);
                if (packageGroup != null)
                {
                    istaPackageGroups.Add(new Tuple<string, IIstaPackageGroup>(entry.Key, packageGroup));
                    // Each deserialized group overwrites the flag, so after the loop it reflects
                    // the last group enumerated; a group with no value sets it to false.
                    this.ForceUninstall = packageGroup.ForceUninstall ?? false;
                }
            }

            if (onlineVersionCheck)
            {
                // This quick path skips the version filtering and deduplication done by
                // RetrieveDistinctTopLevelPackages, and desiredVersion is ignored here.
                var quickPackages = new List<IIstaPackage>();
                foreach (var entry in istaPackageGroups)
                {
                    foreach (var ipackage in entry.Item2.IstaPackageList)
                    {
                        if (ipackage.Type.Value.Equals(PackageTypeBase.System) || ipackage.Type.Value.Equals(PackageTypeBase.SystemTs))
                        {
                            quickPackages.Add(ipackage);
                            // The break keeps at most one package per group: the first one of type
                            // System or SystemTs in list order; groups with neither add nothing.
                            break;
                        }
                    }
                }

                return quickPackages;
            }

            return RetrieveDistinctTopLevelPackages(istaPackageGroups, desiredVersion);
        }

        /// <summary>
        /// Builds a version from the first three dot separated parts, using only the first two
        /// characters of the third part and a zero fourth part. For example "3.68.12" gives
        /// 3.68.12.0. A string with fewer than three parts yields 0.0.0.0.
        /// </summary>
        private IIstaVersion getVersionFromString(string versionString)
        {
            IIstaVersion version;
            try
            {
                IstaVersion parsedVersion = new IstaVersion(0, 0, 0, 0);
                string[] versionSplits = versionString.Split('.');
                if (versionSplits.Length >= 3)
                {
                    parsedVersion = new IstaVersion(int.Parse(versionSplits[0]), int.Parse(versionSplits[1]), int.Parse(versionSplits[2].Substring(0, 2)), 0);
                }

                version = parsedVersion;
            }
            catch (Exception)
            {
                // Any parse failure falls back to the all zero version rather than propagating.
                version = new IstaVersion(0, 0, 0, 0);
            }

            return version;
        }

        /// <summary>
        /// Retrieves the installed package.
        /// </summary>
        /// <param name="currentSoftwareInfo"></param>
        /// <param name="sharedStoragePath">The shared storage path.</param>
        /// <param name="meltaNexIstaPackages">The i lean ista packages.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">currentSoftwareInfo
        /// or
        /// sharedStoragePath
        /// or
        /// meltaNexIstaPackages</exception>
        /// <exception cref="MissingMetaDataException"></exception>
        public Tuple<IIstaPackage, IILeanPackage> RetrieveIstalledPackage(IIstaSoftwareInfo currentSoftwareInfo, string sharedStoragePath, IEnumerable<IILeanPackage> meltaNexIstaPackages)
        {
            if (currentSoftwareInfo == null)
            {
                // The installed package cannot be chosen without knowing which product versions
                // are installed.
                throw new ArgumentNullException(nameof(currentSoftwareInfo));
            }

            if (sharedStoragePath == null)
            {
                throw new ArgumentNullException(nameof(sharedStoragePath));
            }

            if (meltaNexIstaPackages == null)
            {
                throw new ArgumentNullException(nameof(meltaNexIstaPackages));
            }

            var metaFilesAndMeltaNexPackages = GetReleasedXmlMetaFiles(sharedStoragePath, meltaNexIstaPackages);
            // Unlike RetrieveTopLevelPackages, the guard here wraps the work, and the exception
            // for missing meta data is thrown after the block.
            if ((metaFilesAndMeltaNexPackages != null) && metaFilesAndMeltaNexPackages.Any())
            {
                List<IIstaPackage> filteredPackageList = new List<IIstaPackage>();
                foreach (var entry in metaFilesAndMeltaNexPackages)
                {
                    // Same integrity rule as the top level path: any checksum mismatch throws
                    // before its group is read.
                    this.CheckMetaDataXml(entry.Key, entry.Value);
                    var tricPackageGroup = this.tricPackagingManager.DeserializeIstaPackageStructure(entry.Key, metaFilesAndMeltaNexPackages.Keys);
                    if (tricPackageGroup != null)
                    {
                        // Packages from all groups are pooled here, without the newest version
                        // filtering used for top level packages.
                        filteredPackageList.AddRange(tricPackageGroup.IstaPackageList);
                    }
                }

                var comparer = new PackageFileNameEqualityComparer();
                // Distinct keeps the first package seen for each package name, so meta file
                // enumeration order decides which duplicate survives.
                var distinctPackages = filteredPackageList.Distinct(comparer);
                // A non null ProductVersion selects the normal system package; only when it is
                // null is the tele service system package and its version searched instead.
                var installedPackageType = currentSoftwareInfo.ProductVersion != null ? PackageTypeBase.System : PackageTypeBase.SystemTs;
                var installedVersion = installedPackageType == PackageTypeBase.System ? currentSoftwareInfo.ProductVersion : currentSoftwareInfo.TeleServiceProductVersion;
                // Both the version and the package type must match; if nothing matches,
                // installedPackage is null.
                var installedPackage = distinctPackages.FirstOrDefault(iistaPackage => iistaPackage.Version.Equals(installedVersion) && iistaPackage.Type.Value == installedPackageType);
                // When no installed package was found the predicate is false for every entry, so
                // both tuple items come back null rather than throwing; the file name match here
                // is the default case sensitive comparison.
                var installedPackageMeltaNex = meltaNexIstaPackages.FirstOrDefault(iileanPackage => installedPackage != null && iileanPackage.FileName.Equals(installedPackage.FileName));
                return new Tuple<IIstaPackage, IILeanPackage>(installedPackage, installedPackageMeltaNex);
            }

            throw new MissingMetaDataException();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the latest package group version.
        /// </summary>
        /// <param name="istaPackageGroups">The ista package groups.</param>
        /// <returns>
        /// The version.
        /// </returns>
        private static Version GetLatestPackageGroupVersion(IEnumerable<IIstaPackageGroup> istaPackageGroups)
        {
            // Count() runs the incoming query once, and ordering runs it again, so a deferred
            // input is evaluated twice.
            if (istaPackageGroups != null && istaPackageGroups.Count() != 0)
            {
                // Groups are ranked by major then minor version, so for groups at 3.67, 3.68 and
                // 2.90 the chosen one is 3.68.
                var newestPackageGroup = istaPackageGroups
                                        .OrderByDescending(item => item.MajorVersion)
                                        .ThenByDescending(item => item.MinorVersion)
                                        .First();
                // Only major and minor are carried over; the result is a two part Version such as
                // 3.68.
                return new Version(newestPackageGroup.MajorVersion, newestPackageGroup.MinorVersion);
            }

            // Null signals that no group of this kind exists, and callers then match no groups for
            // that kind.
            return null;
        }

        /// <summary>
        /// Gets the released XML meta files.
        /// </summary>
        /// <param name="sharedStoragePath">The shared storage path.</param>
        /// <param name="meltaNexPackageList">The i lean package list.</param>
        /// <returns>A list of existing xml-meta files in the store
        /// </returns>
        private static IDictionary<string, IILeanPackage> GetReleasedXmlMetaFiles(string sharedStoragePath, IEnumerable<IILeanPackage> meltaNexPackageList)
        {
            // The search covers only the top folder of the share and returns full paths; a missing
            // folder makes GetFiles throw.
            string[] metaXmlFiles = Directory.GetFiles(sharedStoragePath, "IXVIVAN_ISPI_ISTA-META_*.xml");
            IDictionary<string, IILeanPackage> metaFilesAndMeltaNexPackages = new Dictionary<string, IILeanPackage>();
            if (!metaXmlFiles.Any())
            {
                TricLogger.Warning(nameof(MetaDataResolver) + "." + nameof(GetReleasedXmlMetaFiles), "No meta files ('IXVIVAN_ISPI_ISTA-META_*.xml') found on shared storage!");
                // An empty dictionary is returned rather than null, and the public callers treat
                // it as missing meta data.
                return metaFilesAndMeltaNexPackages;
            }

            TricLogger.Debug(nameof(MetaDataResolver) + "." + nameof(GetReleasedXmlMetaFiles), "Meta files (overall):\n{0}", string.Join("\n", metaXmlFiles.Select(Path.GetFileName)));

            foreach (var xmlFilePath in metaXmlFiles)
            {
                var xmlFileName = Path.GetFileName(xmlFilePath);
                // File names are matched ignoring case, and the first matching MeltaNex entry is
                // used.
                var meltaNexPackage = meltaNexPackageList.FirstOrDefault(iileanPackage => string.Equals(iileanPackage.FileName, xmlFileName, StringComparison.OrdinalIgnoreCase));
                if (meltaNexPackage != null)
                {
                    metaFilesAndMeltaNexPackages.Add(xmlFilePath, meltaNexPackage);
                }
                else
                {
                    // A meta file on disk that is not in the MeltaNex list is logged and left out,
                    // so it is never checked or deserialized.
                    TricLogger.Warning(nameof(MetaDataResolver) + "." + nameof(GetReleasedXmlMetaFiles), "The meta file '{0}' could not be found in the MeltaNex package list!", xmlFileName);
                }
            }

            TricLogger.Debug(nameof(MetaDataResolver) + "." + nameof(GetReleasedXmlMetaFiles), "Meta files (released for current dealer):\n{0}", string.Join("\n", metaFilesAndMeltaNexPackages.Keys.Select(Path.GetFileName)));

            return metaFilesAndMeltaNexPackages;
        }

        /// <summary>
        /// Checks the meta data XML.
        /// </summary>
        /// <param name="xmlMetaFile">The XML meta file.</param>
        /// <param name="package">The package.</param>
        /// <exception cref="FileIntegrityException">.</exception>
        private void CheckMetaDataXml(string xmlMetaFile, IILeanPackage package)
        {
            using (var md5Checker = new Md5Checker())
            {
                // A package without a checksum skips verification entirely; only a present, non
                // matching MD5 fails.
                if ((package.CheckSum != null) && !md5Checker.IsMd5Fine(xmlMetaFile, package.CheckSum))
                {
                    TricLogger.Warning(nameof(MetaDataResolver) + "." + nameof(CheckMetaDataXml), "The file '{0}' has an invalid checksum!", xmlMetaFile);
                    // Only the file name, not the full share path, is passed to the exception.
                    throw new FileIntegrityException(Path.GetFileName(xmlMetaFile));
                }
            }
        }

        /// <summary>
        /// Retrieves the latest top level packages from all groups.
        /// </summary>
        /// <param name="istaPackageGroups">The ista package groups.</param>
        /// <param name="desiredVersion"></param>
        /// <returns>
        /// The ista package list.
        /// </returns>
        /// <exception cref="ArgumentNullException">istaPackageGroups</exception>
        private static IEnumerable<IIstaPackage> RetrieveDistinctTopLevelPackages(IEnumerable<Tuple<string, IIstaPackageGroup>> istaPackageGroups, IIstaVersion desiredVersion = null)
        {
            if (desiredVersion != null)
            {
                // With a desired version, a group survives if any of its packages has exactly that
                // version.
                istaPackageGroups = istaPackageGroups.Where(tuple =>
                {
                    if (tuple.Item2.IstaPackageList.Where(iistaPackage => iistaPackage.Version.Equals(desiredVersion)).Any())
                    {
                        return true;
                    }

                    // A group without the exact version still survives when it holds no System
                    // package and its major and minor equal the desired ones; for desired 3.68.x,
                    // a 3.68 group of only tele service packages is kept.
                    return (tuple.Item2.IstaPackageList.All(iistaPackage => iistaPackage.Type.Value != PackageTypeBase.System) &&
                                                        tuple.Item2.MajorVersion == desiredVersion.Major &&
                                                        tuple.Item2.MinorVersion == desiredVersion.Minor);
                });
            }

            if (istaPackageGroups == null)
            {
                // The Where above is deferred, so this check sees the wrapped query object rather
                // than the original argument.
                throw new ArgumentNullException(nameof(istaPackageGroups));
            }

            // Get the latest package groups for tele service and non tele service
            var newestPackageGroupVersionMain = GetLatestPackageGroupVersion(istaPackageGroups.Select(entry => entry.Item2).Where(iistaPackageGroup => iistaPackageGroup.ContainsNonTeleService()));
            // Main and tele service are ranked separately, so for main groups at 3.67 and 3.68 and
            // a tele service group at 3.66, the values are 3.68 and 3.66.
            var newestPackageGroupVersionTeleService = GetLatestPackageGroupVersion(istaPackageGroups.Select(entry => entry.Item2).Where(iistaPackageGroup => iistaPackageGroup.ContainsTeleService()));

            // Filter the package to download (latest versions only)
            var filteredPackageGroups = istaPackageGroups.Where(entry =>
                                                                            (newestPackageGroupVersionMain != null && entry.Item2.ContainsNonTeleService()
                                                                                                              && entry.Item2.MajorVersion == newestPackageGroupVersionMain.Major
                                                                                                              && entry.Item2.MinorVersion == newestPackageGroupVersionMain.Minor) ||
                                                                            (newestPackageGroupVersionTeleService != null && entry.Item2.ContainsTeleService()
                                                                                                                      && entry.Item2.MajorVersion == newestPackageGroupVersionTeleService.Major
                                                                                                                      && entry.Item2.MinorVersion == newestPackageGroupVersionTeleService.Minor)
                                                                         );

            // Retrieve top level packages from filtered package groups list
            var filteredPackageList = new List<IIstaPackage>();
            // The builder only collects text for the debug log below and does not affect the
            // result.
            StringBuilder packageGroupStringBuilder = new StringBuilder();
            foreach (var entry in filteredPackageGroups)
            {
                var packageGroup = entry.Item2;
                // GetPackageListAsString tolerates a null package list, so logging happens before
                // the null check on the list.
                packageGroupStringBuilder.AppendFormat(CultureInfo.InvariantCulture, "Metafile '{0}': [{1}]\n", Path.GetFileName(entry.Item1), GetPackageListAsString(packageGroup.IstaPackageList));
                // A group whose package list is null contributes nothing but is still logged.
                if (packageGroup.IstaPackageList != null)
                {
                    filteredPackageList.AddRange(packageGroup.IstaPackageList);
                }
            }

            // A missing main or tele service version is logged as "<null>", meaning no group of
            // that kind was found.
            TricLogger.Debug(nameof(MetaDataResolver) + "." + nameof(RetrieveDistinctTopLevelPackages), "Top level packages (Version: {0} for main, {1} for tele service):\n{2}",
                                                                                                        newestPackageGroupVersionMain != null ? newestPackageGroupVersionMain.ToString() : "<null>",
                                                                                                        newestPackageGroupVersionTeleService != null ? newestPackageGroupVersionTeleService.ToString() : "<null>",
                                                                                                        packageGroupStringBuilder);

            // Remove duplicates
            PackageFileNameEqualityComparer comparer = new PackageFileNameEqualityComparer();
            // Duplicates are judged by the comparer below; the result is lazy, so it is evaluated
            // for the log line and again by whoever enumerates the returned sequence.
            var distinctPackages = filteredPackageList.Distinct(comparer);

            // Joining the packages relies on each package's own ToString for the text written to
            // the log.
            TricLogger.Debug(nameof(MetaDataResolver) + "." + nameof(RetrieveDistinctTopLevelPackages), "Distinct top level packages:\n{0}", string.Join("\n", distinctPackages));
            return distinctPackages;
        }

        /// <summary>
        /// Formats each package as its quoted package name followed by its file name in
        /// parentheses, separated by commas, for log output.
        /// </summary>
        private static string GetPackageListAsString(IEnumerable<IIstaPackage> istaPackageList)
        {
            if (istaPackageList != null)
            {
                return string.Join(", ", istaPackageList.Select(iistaPackage => string.Format(CultureInfo.InvariantCulture, "'{0}' ({1})", iistaPackage.PackageName, iistaPackage.FileName)));
            }

            // A null list becomes an empty string so the log line still forms.
            return string.Empty;
        }

        /// <summary>
        /// Comparer to detect duplicates.
        /// </summary>
        /// <seealso cref="System.Collections.Generic.IEqualityComparer{IXVIVAN.BelviVex.TricPackaging.Interfaces.IIstaPackage}" />
        private sealed class PackageFileNameEqualityComparer : IEqualityComparer<IIstaPackage>
        {
            /// <summary>
            /// Determines whether the specified objects are equal.
            /// </summary>
            /// <param name="x">The first package to compare.</param>
            /// <param name="y">The second package to compare.</param>
            /// <returns>
            /// true if the specified objects are equal; otherwise, false.
            /// </returns>
            public bool Equals(IIstaPackage x, IIstaPackage y)
            {
                // Two packages count as equal when their package names match ignoring case.
                if (x != null)
                {
                    return y != null && string.Equals(x.PackageName, y.PackageName, StringComparison.OrdinalIgnoreCase);
                }

                // Two nulls are equal; a null never equals a non null package.
                return y == null;
            }

            /// <summary>
            /// Returns a hash code for the specified object.
            /// </summary>
            /// <param name="obj">The package for which a hash code is to be returned.</param>
            /// <returns>
            /// A hash code for the specified object.
            /// </returns>
            public int GetHashCode(IIstaPackage obj)
            {
                // Hashing uses the file name rather than the package name used by Equals, and a
                // null package or null file name hashes to zero.
                if (obj == null || obj.FileName == null) return 0;
                return obj.FileName.GetHashCode();
            }
        }

        #endregion
    }
}

/*
 * Builds a snapshot of ISTA software from a package collection. The main constructor asks
 * IstaSoftwareHelper for the system, diagnosis-data, SWI, firmware, logistic, teleservice and
 * inline packages and stores each result in its own property. It then turns these into an
 * IstaSoftwareInfo version summary and joins the stored packages into one flat Packages list. The
 * two other constructors chain into this one, so they run the same selection. Once built, the
 * properties have private setters and do not change.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
  using System;
  using System.Collections.Generic;
  using System.Linq;

  using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
  using IXVIVAN.BelviVex.TricPackaging.Interfaces;

  /// <summary>
  /// The ISTA software.
  /// All <see cref="IstaSoftware" /> packages are the latest versions available.
  /// </summary>
  internal class IstaSoftware : IIstaSoftware
  {
    #region Constructors and Destructors

    public IstaSoftware(IIstaSoftware istaSoftware, bool isSwiRequired, PackageTypeBase? selectedPackageType)
      : this(istaSoftware.Packages, isSwiRequired, selectedPackageType)
    {
      if (istaSoftware == null)
      {
        throw new ArgumentNullException("istaSoftware");
      }
    }

    public IstaSoftware(
      IEnumerable<IIstaPackage> packages,
      bool isSwiRequired,
      PackageTypeBase? selectedPackageType,
      IEnumerable<IIstaPackage> obsoletePackages)
      : this(packages, isSwiRequired, selectedPackageType)
    {
      // Only this constructor sets ObsoletePackages; the other two leave it null. It runs after
      // the chained constructor, so Packages is already built without these entries.
      this.ObsoletePackages = obsoletePackages;
    }

    public IstaSoftware(IEnumerable<IIstaPackage> packages, bool isSwiRequired, PackageTypeBase? selectedPackageType)
    {
      if (packages == null)
      {
        throw new ArgumentNullException("packages");
      }

      // These three results may be null, and GetPackages and the version projections below allow
      // for that.
      this.SystemPackages = IstaSoftwareHelper.GetNewestSystemPackages(packages);
      this.DiagDataGlobalPackages = IstaSoftwareHelper.GetNewestDiagDataGlobalPackages(packages);
      this.DiagDataLocalPackages = IstaSoftwareHelper.GetNewestDiagDataLocalPackages(packages);

      // When SWI is not required, SwiDataPackagesByPackageType stays null. Info then gets an empty
      // version dictionary, and GetPackages adds no SWI packages.
      if (isSwiRequired)
      {
        this.SwiDataPackagesByPackageType =
          IstaSoftwareHelper.GetNewestSwiPackagesGroupedByPackageTypeBase(packages, selectedPackageType);
      }

      this.IcomFirmwarePackage = IstaSoftwareHelper.GetNewestPackage(packages, PackageTypeBase.IcomFirmware);
      this.IcomNextFirmwarePackage = IstaSoftwareHelper.GetNewestPackage(packages, PackageTypeBase.IcomFirmwareNext);
      this.LogisticBasePackage = IstaSoftwareHelper.GetNewestPackage(packages, PackageTypeBase.LogisticBase);
      this.TeleServiceSystemPackage = IstaSoftwareHelper.GetNewestPackage(packages, PackageTypeBase.SystemTs);
      this.InlineExecutionBreakPackage =
        IstaSoftwareHelper.GetNewestInlinePackage(packages, InlinePackageType.ExecutionBreak);

      // The null-conditional operator makes these null when the package sequences are null. Select
      // is lazy, so the versions are read from the stored sequences only when they are enumerated.
      var systemVersions = this.SystemPackages?.Select(iistaPackage => iistaPackage.Version);
      var diagDataGlobalVersions = this.DiagDataGlobalPackages?.Select(iistaPackage => iistaPackage.Version);

      // Maps each SWI package type to the versions of its packages, and this map is passed to
      // IstaSoftwareInfo.
      var swiPackageVersions = new Dictionary<PackageTypeBase, List<IIstaVersion>>();
      if (this.SwiDataPackagesByPackageType != null)
      {
        foreach (var keyValue in this.SwiDataPackagesByPackageType)
        {
          var packageVersion = keyValue.Value.Select(iistaPackage => iistaPackage.Version).ToList();
          // SwiData and SwiSystem versions share the SwiData key. For example, SwiData versions
          // [a, b] and SwiSystem version [c] give one SwiData entry with all three. The order
          // follows how the source dictionary is enumerated.
          if (keyValue.Key == PackageTypeBase.SwiData || keyValue.Key == PackageTypeBase.SwiSystem)
          {
            // The first of the two to arrive stores its own fresh ToList result. The second is
            // appended to that same list.
            if (swiPackageVersions.ContainsKey(PackageTypeBase.SwiData))
            {
              swiPackageVersions[PackageTypeBase.SwiData].AddRange(packageVersion);
            }
            else
            {
              swiPackageVersions.Add(PackageTypeBase.SwiData, packageVersion);
            }

            continue;
          }

          // The source keys are unique, and SwiData is never added here. So this Add cannot meet a
          // key that already exists.
          swiPackageVersions.Add(keyValue.Key, packageVersion);
        }
      }

      // Multi-package groups pass sequences of versions. Single packages pass through GetVersion,
      // so a missing package becomes a null version.
      this.Info = new IstaSoftwareInfo(
        systemVersions,
        diagDataGlobalVersions,
        swiPackageVersions,
        IstaSoftwareHelper.GetDiagDataVersions(this.DiagDataLocalPackages),
        GetVersion(this.IcomFirmwarePackage),
        GetVersion(this.IcomNextFirmwarePackage),
        GetVersion(this.LogisticBasePackage),
        GetVersion(this.TeleServiceSystemPackage),
        GetVersion(this.InlineExecutionBreakPackage));

      // This must stay last, because GetPackages reads every property assigned above. Called
      // earlier, it would leave out the packages not yet set.
      this.Packages = this.GetPackages();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Returns the newest ISTA diagnosis data packages (DiagDataGlobal).
    /// </summary>
    public IEnumerable<IIstaPackage> DiagDataGlobalPackages { get; private set; }

    /// <summary>
    /// Returns the newest ISTA diagnosis data packages (DiagDataLocal).
    /// </summary>
    public IEnumerable<IIstaPackage> DiagDataLocalPackages { get; private set; }

    /// <summary>
    /// Returns the newest ISTA ICOM firmware package.
    /// </summary>
    public IIstaPackage IcomFirmwarePackage { get; private set; }

    /// <summary>
    /// Returns the newest ISTA ICOM next firmware package.
    /// </summary>
    public IIstaPackage IcomNextFirmwarePackage { get; private set; }

    /// <summary>
    /// Returns the ISTA software version information.
    /// </summary>
    public IIstaSoftwareInfo Info { get; private set; }

    /// <summary>
    /// Returns the newest ISTA software packages.
    /// </summary>
    public IEnumerable<IIstaPackage> Packages { get; private set; }

    /// <summary>
    /// Not part of Packages or Info. It is null unless the four-argument constructor was used.
    /// </summary>
    public IEnumerable<IIstaPackage> ObsoletePackages { get; private set; }

    /// <summary>
    /// Returns the newest ISTA vehicle software data packages.
    /// </summary>
    public IDictionary<PackageTypeBase, List<IIstaPackage>> SwiDataPackagesByPackageType { get; private set; }

    /// <summary>
    /// Returns the newest ISTA logistic base package.
    /// </summary>
    public IIstaPackage LogisticBasePackage { get; private set; }

    /// <summary>
    /// Returns the newest ISTA teleservice system package.
    /// </summary>
    public IIstaPackage TeleServiceSystemPackage { get; private set; }

    /// <summary>
    /// Returns the newest ISTA system packages.
    /// </summary>
    public IEnumerable<IIstaPackage> SystemPackages { get; private set; }

    /// <summary>
    /// Chosen by GetNewestInlinePackage for InlinePackageType.ExecutionBreak. Like the other single
    /// packages, it may be null.
    /// </summary>
    public IIstaPackage InlineExecutionBreakPackage { get; private set; }

    #endregion

    #region Public Methods and Operators

    /// <summary>
    /// Get all newest packages.
    /// </summary>
    /// <returns>
    /// The newest <see cref="IIstaSoftware" /> packages.
    /// </returns>
    public IEnumerable<IIstaPackage> GetPackages()
    {
      // Each call returns a new list with null groups and null single packages skipped. The order
      // is system, diag-data global, diag-data local, SWI per key, logistic base, ICOM, ICOM next,
      // teleservice, then inline execution break.
      var istaPackage = new List<IIstaPackage>();

      if (this.SystemPackages != null)
      {
        foreach (var iistaPackage in this.SystemPackages)
        {
          istaPackage.Add(iistaPackage);
        }
      }

      if (this.DiagDataGlobalPackages != null)
      {
        foreach (var iistaPackage in this.DiagDataGlobalPackages)
        {
          istaPackage.Add(iistaPackage);
        }
      }

      if (this.DiagDataLocalPackages != null)
      {
        foreach (var iistaPackage in this.DiagDataLocalPackages)
        {
          istaPackage.Add(iistaPackage);
        }
      }

      if (this.SwiDataPackagesByPackageType != null)
      {
        // Includes both SwiData and SwiSystem package lists as stored, in the dictionary's
        // enumeration order.
        foreach (var iistaPackage in this.SwiDataPackagesByPackageType)
        {
          foreach (var package in iistaPackage.Value)
          {
            istaPackage.Add(package);
          }
        }
      }

      if (this.LogisticBasePackage != null)
      {
        istaPackage.Add(this.LogisticBasePackage);
      }

      if (this.IcomFirmwarePackage != null)
      {
        istaPackage.Add(this.IcomFirmwarePackage);
      }

      if (this.IcomNextFirmwarePackage != null)
      {
        istaPackage.Add(this.IcomNextFirmwarePackage);
      }

      if (this.TeleServiceSystemPackage != null)
      {
        istaPackage.Add(this.TeleServiceSystemPackage);
      }

      if (this.InlineExecutionBreakPackage != null)
      {
        istaPackage.Add(this.InlineExecutionBreakPackage);
      }

      return istaPackage;
    }

    /// <summary>
    /// Returns null for a missing package instead of throwing, so IstaSoftwareInfo gets null for
    /// any single-package slot that has no package.
    /// </summary>
    private static IIstaVersion GetVersion(IIstaPackage package)
    {
      if (package == null)
      {
        return null;
      }

      return package.Version;
    }

    #endregion
  }
}

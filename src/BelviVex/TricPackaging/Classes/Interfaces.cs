using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    /// <summary>
    /// Reference to an included XML dependency file.
    /// </summary>
    [Serializable]
    public class IncludedXMLDependency
    {
        /// <summary>
        ///     Gets or sets the included file.
        /// </summary>
        /// <value>The included file.</value>
        [XmlAttribute("href")]
        public String IncludedFile { get; set; }

        /// <summary>
        /// Together with href, these mirror the attributes of an XML include element that points to
        /// a further dependency file.
        /// </summary>
        [XmlAttribute("parse")]
        public string Parse { get; set; }

        [XmlAttribute("encoding")]
        public string Encoding { get; set; }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, 
                "IncludedXMLDependency[IncludedFile: {0}]", 
                this.IncludedFile);
        }
    }

    /// <summary>
    /// container element for dependency item elements (istaPackage, istaPackageGroup, istaInstallationMetaFile, include).
    /// </summary>
    [Serializable]
    [XmlRoot(Namespace="http://www.ixvivan.com/ista/v2", IsNullable=false)]
    public class IstaDependencyPackage : IIstaDependencyPackage
    {
        /// <summary>
        ///     Gets or sets the dependency items.
        /// </summary>
        /// <value>The dependency items.</value>
        [XmlElement("istaInstallationMetaFile", typeof(IstaInstallationMetaFile), IsNullable = false)]
        [XmlElement("include", typeof(IncludedXMLDependency), IsNullable = false)]
        [XmlElement("istaPackageGroup", typeof(IstaPackageGroup), IsNullable = false)]
        [XmlElement("istaPackage", typeof(IstaPackage), IsNullable = false)]
        public object[] DependencyItems { get; set; }

        /// <summary>
        ///     Gets the a list of ista installation metafiles that are required before this package can be installed.
        /// </summary>
        /// <value>The ista installation metafile list.</value>
        [XmlIgnore]
        public IEnumerable<IIstaInstallationMetaFile> IstaInstallationMetaFiles
        {
            // Null, not empty, when there are no items; callers must check for null before
            // enumerating.
            get { return DependencyItems == null ? null : DependencyItems.OfType<IstaInstallationMetaFile>(); }
        }

        /// <summary>
        ///     Gets a value indicating whether this instance has items.
        /// </summary>
        /// <value><c>true</c> if this instance has items; otherwise, <c>false</c>.</value>
        [XmlIgnore]
        public bool HasItems
        {
            get { return DependencyItems != null && DependencyItems.Any(); }
        }

        /// <summary>
        ///     Gets the ista package group that is required before this package can be installed.
        /// </summary>
        /// <value>The ista package group.</value>
        [XmlIgnore]
        public IIstaPackageGroup IstaPackageGroup
        {
            // Only the first package group is returned, even if several are present.
            get { return DependencyItems == null ? null : DependencyItems.OfType<IstaPackageGroup>().FirstOrDefault(); }
        }

        /// <summary>
        ///     Gets the a list of ista packages that are required before this package can be installed.
        /// </summary>
        /// <value>The ista package list.</value>
        [XmlIgnore]
        public IEnumerable<IIstaPackage> IstaPackages
        {
            get { return DependencyItems == null ? null : DependencyItems.OfType<IstaPackage>(); }
        }

        /// <summary>
        ///     Gets the item count.
        /// </summary>
        /// <value>The item count.</value>
        [XmlIgnore]
        public int ItemCount
        {
            // Zero when DependencyItems is null.
            get { return DependencyItems == null ? 0 : DependencyItems.Count(); }
        }

        [XmlIgnore]
        public IncludedXMLDependency IncludeDependencyXML
        {
            get { return DependencyItems == null ? null : DependencyItems.OfType<IncludedXMLDependency>().FirstOrDefault(); }
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // Included files are left out of this text.
            IList<string> parts = new List<string>();

            if (IstaPackageGroup != null)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "{0}", IstaPackageGroup));
            }

            if (IstaPackages != null && IstaPackages.Any())
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "IstaPackages: [{0}]", string.Join(", ", IstaPackages)));
            }

            if (IstaInstallationMetaFiles != null && IstaInstallationMetaFiles.Any())
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "IstaInstallationMetaFiles: [{0}]",
                                        string.Join(", ", IstaInstallationMetaFiles)));
            }

            return string.Format(CultureInfo.InvariantCulture, "IstaDependencyPackage[{0}]", string.Join(", ", parts));
        }
    }

    /// <summary>
    /// The class to deliver informations about installation metafile for ISTA packages.
    /// </summary>
    [XmlRoot(Namespace="http://www.ixvivan.com/ista/v2", IsNullable=false)]
    public class IstaInstallationMetaFile : IIstaInstallationMetaFile
    {
        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>The file path.</value>
        [XmlAttribute("filePath")]
        public string FilePath { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents this instance.</returns>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "IstaInstallationMetaFile[FilePath (unresolved): {0}]", FilePath);
        }
    }

    /// <summary>
    /// IsNullable = true on the root, unlike the dependency types.
    /// </summary>
    [Serializable]
    [XmlType("istaPackage")]
    [XmlRoot(Namespace="http://www.ixvivan.com/ista/v2", IsNullable=true)]
    public class IstaPackage : IIstaPackage
    {
        /// <summary>
        ///     Gets or sets the dependency list.
        /// </summary>
        /// <value>The dependency list.</value>
        [XmlElement("dependencies")]
        public IstaDependencyPackage DependencyList { get; set; }

        /// <summary>
        ///     Gets or sets the type of the package.
        /// </summary>
        /// <value>The type of the package.</value>
        [XmlElement("packageType")]
        public IstaPackageType PackageType { get; set; }

        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        [XmlElement("data")]
        public string Data { get; set; }

        /// <summary>
        ///     Defines the Name of the file in the Package File-system.
        /// </summary>
        /// <value>The file name.</value>
        [XmlElement("fileName")]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the target size.
        /// </summary>
        /// <value>The target size.</value>
        [XmlElement("targetSize")]
        public Int64 TargetSize { get; set; }

        /// <summary>
        ///     Gets or sets the cultures.
        /// </summary>
        /// <value>The cultures.</value>
        [XmlArrayItem("culture", typeof(string))]
        [XmlArray("cultures")]
        public String[] Cultures { get; set; }

        /// <summary>
        /// Gets or sets the alternative package.
        /// </summary>
        /// <value>The alternative package.</value>
        [XmlElement("alternative", typeof(IstaPackage))]
        public IstaPackage Alternative { get; set; }


        /// <summary>
        ///     Gets or sets the name of the package.
        /// </summary>
        /// <value>The name of the package.</value>
        [XmlAttribute("packageName")]
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets the major version.
        /// </summary>
        /// <value>The major version.</value>
        [XmlAttribute("majorVersion")]
        public Int32 MajorVersion { get; set; }

        /// <summary>
        /// Gets or sets the minor version.
        /// </summary>
        /// <value>The minor version.</value>
        [XmlAttribute("minorVersion")]
        public Int32 MinorVersion { get; set; }

        /// <summary>
        /// Gets or sets the patch version.
        /// </summary>
        /// <value>The patch version.</value>
        [XmlAttribute("patchVersion")]
        public Int32 PatchVersion { get; set; }

        /// <summary>
        /// Gets or sets the revision.
        /// </summary>
        /// <value>The revision.</value>
        [XmlAttribute("revision")]
        public Int32 Revision { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is required.
        /// </summary>
        /// <value><c>true</c> if this instance is required; otherwise, <c>false</c>.</value>
        [XmlAttribute("isRequired")]
        public bool IsRequired { get; set; }


        /// <summary>
        ///     Gets the alternative package.
        /// </summary>
        /// <value>The alternative package.</value>
        [XmlIgnore]
        public IIstaPackage AlternativePackage
        {
            // Same object as Alternative, exposed through the interface type.
            get { return this.Alternative; }
        }

        /// <summary>
        /// Gets or sets the checksum.
        /// </summary>
        /// <value>The checksum.</value>
        [XmlIgnore]
        public string Checksum { get; set; }

        /// <summary>
        ///     Gets the culture infos of this package.
        /// </summary>
        /// <value>The culture infos.</value>
        [XmlIgnore]
        public IEnumerable<CultureInfo> CultureInfos
        {
            // Throws when Cultures is null, which happens when the cultures element is absent.
            // CreateSpecificCulture turns a neutral name into a specific culture, e.g. "de"
            // becomes de-DE.
            get { return Cultures.Select(CultureInfo.CreateSpecificCulture); }
        }

        /// <summary>
        /// Gets the dependencies.
        /// </summary>
        /// <value>The dependencies.</value>
        [XmlIgnore]
        public IIstaDependencyPackage Dependencies
        {
            get { return this.DependencyList; }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether the package is inserted into the JSON string.
        /// </summary>
        /// <value><c>true</c> if insert package into JSON string; otherwise, <c>false</c>.</value>
        [XmlIgnore]
        public bool InsertPackageIntoJSONString { get; set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        [XmlIgnore]
        public IIstaPackageType Type
        {
            get { return this.PackageType; }
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        [XmlIgnore]
        public IIstaVersion Version
        {
            // A new version object is built on every read from the four attributes; missing
            // attributes read as 0.
            get { return new IstaVersion(MajorVersion, MinorVersion, PatchVersion, Revision); }
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            IList<string> parts = new List<string>();
            parts.Add(string.Format(CultureInfo.InvariantCulture, "PackageName: '{0}'", PackageName));
            // Data takes the place of FileName in this text when it is set.
            if (!string.IsNullOrEmpty(this.Data))
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Data: '{0}'", this.Data));
            }
            else
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "FileName: '{0}'", this.FileName));
            }
            
            parts.Add(string.Format(CultureInfo.InvariantCulture, "XmlpackageType: '{0}'", this.Type));
            parts.Add(string.Format(CultureInfo.InvariantCulture, "Version: {0}", Version));
            if (AlternativePackage != null)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "AlternativePackage: {0}", AlternativePackage));
            }

            if (Dependencies != null && Dependencies.HasItems)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "Dependencies: {0}", Dependencies));
            }

            return string.Format(CultureInfo.InvariantCulture, "IstaPackage[{0}]", string.Join(", ", parts));
        }
    }

    /// <summary>
    /// IstaPackageGroup Element
    /// </summary>
    [Serializable]
    [XmlRoot("istaPackageGroup", Namespace="http://www.ixvivan.com/ista/v2")]
    public class IstaPackageGroup : IIstaPackageGroup
    {
        /// <summary>
        ///     Gets or sets the valid from date.
        /// </summary>
        /// <value>The valid from.</value>
        [XmlAttribute("validFrom")]
        public DateTime ValidFrom { get; set; }

        /// <summary>
        /// Gets or sets the major version.
        /// </summary>
        /// <value>The major version.</value>
        [XmlAttribute("majorVersion")]
        public int MajorVersion { get; set; }

        /// <summary>
        /// Gets or sets the minor version.
        /// </summary>
        /// <value>The minor version.</value>
        [XmlAttribute("minorVersion")]
        public int MinorVersion { get; set; }

        /// <summary>
        /// Gets or sets the patch version.
        /// </summary>
        /// <value>The patch version.</value>
        [XmlAttribute("patchVersion")]
        public int PatchVersion { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this instance has to be uninstalled before installation process.
        /// </summary>
        /// <value><c>true</c> if this instance has to be uninstalled before installation process; otherwise, <c>false</c>.</value>
        [XmlAttribute("forceUninstall")]
        public bool ForceUninstallAttribute
        {
            // The attribute is false when ForceUninstall is unset.
            // ShouldSerializeForceUninstallAttribute keeps that unset value from being written as
            // false.
            get { return this.ForceUninstall ?? false; }
            set { ForceUninstall = value; }
        }

        /// <summary>
        /// Gets or sets the force uninstall.
        /// </summary>
        /// <value>The force uninstall.</value>
        [XmlIgnore]
        public bool? ForceUninstall { get; set; }

        /// <summary>
        ///     Gets or sets the ista packages.
        /// </summary>
        /// <value>The ista packages.</value>
        [XmlElement("istaPackage", typeof(IstaPackage))]
        public List<IstaPackage> IstaPackages { get; set; }

        /// <summary>
        ///     Gets the istaPackages.
        ///     Not serializable....
        /// </summary>
        /// <value>The ista package list.</value>
        [XmlIgnore]
        public IEnumerable<IIstaPackage> IstaPackageList
        {
            // Null when no istaPackage elements were read; ToString checks for this.
            get { return this.IstaPackages; }
        }

        /// <summary>
        /// Gets or sets the name of the package group.
        /// </summary>
        /// <value>The name of the package group.</value>
        [XmlIgnore]
        public string PackageGroupName { get; set; }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            IList<string> parts = new List<string>();
            parts.Add(string.Format(CultureInfo.InvariantCulture, "PackageGroupName: '{0}'", PackageGroupName));
            parts.Add(string.Format(CultureInfo.InvariantCulture, "MajorVersion: {0}", this.MajorVersion));
            parts.Add(string.Format(CultureInfo.InvariantCulture, "MinorVersion: {0}", this.MinorVersion));
            parts.Add(string.Format(CultureInfo.InvariantCulture, "PatchVersion: {0}", this.PatchVersion));
            parts.Add(string.Format(CultureInfo.InvariantCulture, "ValidFrom: {0}", ValidFrom));

            if (this.IstaPackageList != null)
            {
                parts.Add(string.Format(CultureInfo.InvariantCulture, "IstaPackageList: [{0}]",
                                        string.Join(", ", this.IstaPackageList)));
            }

            return string.Format(CultureInfo.InvariantCulture, "IstaPackageGroup[{0}]", string.Join(", ", parts));
        }

        /// <summary>
        /// Note: PLEASE DO NOT REMOVE NOR RENAME THIS METHOD:
        /// It is used by the XmlSerializer to determine if the mesaure  element should be written at all for 
        /// each individual IEnumerable element.
        /// </summary>
        /// <returns>true, if the optional element is set</returns>
        public bool ShouldSerializeForceUninstallAttribute()
        {
            // The serializer finds this method by name, so the attribute is written only when
            // ForceUninstall has a value.
            return this.ForceUninstall.HasValue;
        }

        public bool ContainsNonTeleService()
        {
            // Throws when IstaPackageList is null. Null entries are skipped. Also true for a group
            // with no packages is false, since 0 equals 0.
            int total = this.IstaPackageList.Where(iistaPackage => iistaPackage != null).Count();
            int teleServices = this.IstaPackageList.Where(iistaPackage => iistaPackage != null && iistaPackage.Type.Value == PackageTypeBase.SystemTs).Count();
            return teleServices != total;
        }

        public bool ContainsTeleService()
        {
            // Throws when IstaPackageList is null or when a package has no type set.
            int teleServices = this.IstaPackageList.Where(iistaPackage => iistaPackage != null && iistaPackage.Type.Value == PackageTypeBase.SystemTs).Count();
            return teleServices > 0;
        }
    }
}

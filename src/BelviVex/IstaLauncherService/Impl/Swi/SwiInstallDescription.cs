/*
 * Maps the installation description XML onto objects through XmlSerializer. The XML has an
 * InstallDescription root with a VersionInfo element and a PackagesInfo element listing packages,
 * each with a Name attribute and Directories and Files arrays. Each class pairs a concrete-typed
 * property, which the serializer fills, with an XmlIgnore'd interface-typed property, which the
 * rest of the code reads, because XmlSerializer cannot work with interface types. The interface
 * getters return the same objects, so they are null whenever the matching concrete property is.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    [XmlRoot("InstallDescription")]
    public class SwiInstallDescription : ISwiInstallDescription
    {
        #region Properties

        [XmlIgnore]
        public ISwiPackagesInfo PackagesInfo
        {
            get { return PackagesInfoItem; }
        }

        /// <summary>
        /// The typeof argument tells the serializer which concrete class to build for this element.
        /// </summary>
        [XmlElement("PackagesInfo", typeof(SwiPackagesInfo))]
        public SwiPackagesInfo PackagesInfoItem { get; set; }

        [XmlIgnore]
        public ISwiVersionInfo VersionInfo
        {
            get { return VersionInfoItem; }
        }

        [XmlElement("VersionInfo", typeof(SwiVersionInfo))]
        public SwiVersionInfo VersionInfoItem { get; set; }

        #endregion Properties
    }

    [XmlRoot("VersionInfo")]
    public class SwiVersionInfo : ISwiVersionInfo
    {
        #region Properties

        [XmlElement("Description")]
        public string Description { get; set; }

        /// <summary>
        /// All version fields stay raw strings; no parsing or validation happens here, and an
        /// element absent from the XML leaves its property null.
        /// </summary>
        [XmlElement("InitialVersion")]
        public string InitialVersion { get; set; }

        [XmlElement("ISTARelease")]
        public string IstaRelease { get; set; }

        [XmlElement("ISTASystem")]
        public string IstaSystem { get; set; }

        [XmlElement("Mode")]
        public string Mode { get; set; }

        [XmlElement("ProductionState")]
        public string ProductionState { get; set; }

        [XmlElement("Type")]
        public string Type { get; set; }

        [XmlElement("Version")]
        public string Version { get; set; }

        #endregion Properties
    }

    [XmlRoot("PackagesInfo")]
    public class SwiPackagesInfo : ISwiPackagesInfo
    {
        #region Properties

        /// <summary>
        /// Packages are read from a Packages wrapper element that holds one Package element per
        /// entry.
        /// </summary>
        [XmlArrayItem("Package", typeof(SwiPackage))]
        [XmlArray("Packages")]
        public SwiPackage[] Items { get; set; }

        [XmlIgnore]
        public IEnumerable<ISwiPackage> Packages
        {
            get { return Items; }
        }

        #endregion Properties
    }

    [XmlRoot("Package")]
    public class SwiPackage : ISwiPackage
    {
        #region Properties

        [XmlIgnore]
        public IEnumerable<ISwiDirectory> Directories
        {
            get { return DirectoryItems; }
        }

        [XmlArray("Directories")]
        [XmlArrayItem("Directory", typeof(SwiDirectory))]
        public SwiDirectory[] DirectoryItems { get; set; }

        [XmlArray("Files")]
        [XmlArrayItem("File", typeof(SwiFile))]
        public SwiFile[] FileItems { get; set; }

        [XmlIgnore]
        public IEnumerable<ISwiFile> Files
        {
            get { return FileItems; }
        }

        /// <summary>
        /// Read from an attribute rather than a child element; SwiInstallationManager looks up the
        /// package named 'pdx-bundle' by this value, ignoring case.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        #endregion Properties
    }
}

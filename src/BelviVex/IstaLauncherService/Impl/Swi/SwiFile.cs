/*
 * Describes one file entry of an SWI package description: an operation, source and target path,
 * plus the current, delta and previous checksums and a previous file name. XmlSerializer fills
 * each property from the matching string attribute. An attribute missing from the XML leaves its
 * property null.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// XmlRoot is only applied when a File element is the document root; when it is nested, the
    /// containing type decides the element name.
    /// </summary>
    [XmlRoot("File")]
    public class SwiFile : ISwiFile
    {
        [XmlAttribute("Checksum")]
        public String Checksum
        {
            get;
            set;
        }

        [XmlAttribute("ChecksumDelta")]
        public String ChecksumDelta
        {
            get;
            set;
        }

        [XmlAttribute("ChecksumPrev")]
        public String ChecksumPrev
        {
            get;
            set;
        }

        [XmlAttribute("FilenamePrev")]
        public String FilenamePrev
        {
            get;
            set;
        }

        [XmlAttribute("Operation")]
        public String Operation
        {
            get;
            set;
        }

        [XmlAttribute("Source")]
        public String Source
        {
            get;
            set;
        }

        [XmlAttribute("Target")]
        public String Target
        {
            get;
            set;
        }
    }
}

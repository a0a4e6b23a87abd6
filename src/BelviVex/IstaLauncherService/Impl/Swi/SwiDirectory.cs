/*
 * Describes one directory entry of an SWI package description, read from the Operation, Source and
 * Target attributes of a Directory element by XmlSerializer. It only holds data.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    [XmlRoot("Directory")]
    public class SwiDirectory : ISwiDirectory
    {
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

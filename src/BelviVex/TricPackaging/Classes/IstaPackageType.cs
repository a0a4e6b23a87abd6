/*
 * An XML-serializable package type read from an element's text and its optional inlineType
 * attribute. The serializer fills the raw strings, and the two ignored properties map them to enum
 * values on every read. ToString shows the raw strings, not the enums.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.Text;
    using System.Xml.Serialization;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;

    [XmlType("packageType")]
    [Serializable]
    [XmlRootAttribute(Namespace = "http://www.ixvivan.com/ista/v2", IsNullable = false)]
    public class IstaPackageType : IIstaPackageType
    {
        [XmlIgnore]
        public InlinePackageType? InlineType
        {
            get
            {
                // Only the exact, case-sensitive text "EXECUTIONBREAK" maps to a value; a missing
                // attribute or any other text gives null.
                return this.XmlInlinePackageType == "EXECUTIONBREAK" ? (InlinePackageType?)InlinePackageType.ExecutionBreak : null;
            }
        }

        [XmlIgnore]
        public PackageTypeBase Value
        {
            get
            {
                // The match is exact and case-sensitive, so null, empty or unlisted text such as
                // "swi_data" gives UnknownPackageType instead of throwing.
                switch (this.XmlValue)
                {
                    case "DIAGNOSE_DATA":
                        return PackageTypeBase.DiagnoseData;
                    case "DIAGNOSE_DATA_DELTA":
                        return PackageTypeBase.DiagnoseDataDelta;
                    case "DIAGNOSE_LOCALIZED_DATA":
                        return PackageTypeBase.DiagnoseLocalizedData;
                    case "DIAGNOSE_LOCALIZED_DATA_DELTA":
                        return PackageTypeBase.DiagnoseLocalizedDataDelta;
                    case "ICOMFW_NEXT":
                        return PackageTypeBase.IcomFirmwareNext;
                    case "ICOM_FW":
                        return PackageTypeBase.IcomFirmware;
                    case "INLINE_PACKAGE":
                        return PackageTypeBase.InlinePackage;
                    case "LOGISTIC_BASE":
                        return PackageTypeBase.LogisticBase;
                    case "SWI_DATA":
                        return PackageTypeBase.SwiData;
                    case "SWI_DATA_DELTA":
                        return PackageTypeBase.SwiDataDelta;
                    case "SWI_DATA_MR":
                        return PackageTypeBase.SwiDataMR;
                    case "SWI_DATA_RSU":
                        return PackageTypeBase.SwiDataRSU;
                    case "SYSTEM":
                        return PackageTypeBase.System;
                    case "SYSTEM_PATCH":
                        return PackageTypeBase.SystemPatch;
                    case "SYSTEM_TS":
                        return PackageTypeBase.SystemTs;
                    default:
                        return PackageTypeBase.UnknownPackageType;
                }
            }
        }

        /// <summary>
        /// Raw attribute text; null when the attribute is absent.
        /// </summary>
        [XmlAttribute("inlineType")]
        public string XmlInlinePackageType { get; set; }

        /// <summary>
        /// Raw element text, e.g. "SWI_DATA".
        /// </summary>
        [XmlText]
        public string XmlValue { get; set; }

        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append(this.XmlValue);
            // Example: value "INLINE_PACKAGE" with inlineType "EXECUTIONBREAK" prints
            // "INLINE_PACKAGE (EXECUTIONBREAK)"; without the attribute only the value is printed.
            if (!string.IsNullOrEmpty(this.XmlInlinePackageType))
            {
                stringBuilder.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, " ({0})", this.XmlInlinePackageType));
            }
            return stringBuilder.ToString();
        }
    }
}

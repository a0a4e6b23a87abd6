namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;

    public class IstaVersion : IComparable<IIstaVersion>, IEquatable<IIstaVersion>, IIstaVersion
    {
        /// <summary>
        /// Major and minor are required, patch is optional, and revision is allowed only after a
        /// patch. The anchors reject any extra text, e.g. "3.5.2.17.1" or "v3.5".
        /// </summary>
        private const string VersionPattern = @"^(?<major>\d+)\.(?<minor>\d+)" + @"(\.(?<patch>\d+)" + @"(\.(?<revision>\d+))?)?$";

        public IstaVersion(string strVersion)
        {
            // Surrounding whitespace is trimmed before matching. Null or empty text skips the
            // match and ends as invalid.
            var istaVersion = !string.IsNullOrEmpty(strVersion) ? Regex.Match(strVersion.Trim(), VersionPattern, RegexOptions.Singleline) : null;
            if (istaVersion != null && istaVersion.Success)
            {
                // A digit group too large for int, e.g. "99999999999.0", makes int.Parse throw an
                // OverflowException out of the constructor.
                Major = int.Parse(istaVersion.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
                Minor = int.Parse(istaVersion.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture);
                Patch = istaVersion.Groups["patch"].Success ? int.Parse(istaVersion.Groups["patch"].Value, NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                Revision = istaVersion.Groups["revision"].Success ? int.Parse(istaVersion.Groups["revision"].Value, NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                IsValid = true;
            }
            else
            {
                Major = 0;
                Minor = 0;
                Patch = 0;
                Revision = 0;
                IsValid = false;
            }
        }

        public IstaVersion(int majorVersion, int minorVersion, int patchVersion, int revision)
        {
            this.Major = majorVersion;
            this.Minor = minorVersion;
            this.Patch = patchVersion;
            this.Revision = revision;
            // Any negative part marks the version invalid, but the values are still stored and
            // compared.
            this.IsValid = majorVersion >= 0 && minorVersion >= 0 && patchVersion >= 0 && revision >= 0;
        }

        public bool IsValid { get; private set; }

        public int Major { get; private set; }

        public int Minor { get; private set; }

        public int Patch { get; private set; }

        public int Revision { get; private set; }

        public int CompareTo(IIstaVersion other)
        {
            // Null sorts before every version.
            if (other == null)
            {
                return 1;
            }

            var compareResult = Major.CompareTo(other.Major);
            if (compareResult != 0)
            {
                return compareResult;
            }

            compareResult = Minor.CompareTo(other.Minor);
            if (compareResult != 0)
            {
                return compareResult;
            }

            compareResult = Patch.CompareTo(other.Patch);
            if (compareResult != 0)
            {
                return compareResult;
            }

            return Revision.CompareTo(other.Revision);
        }

        public bool Equals(IIstaVersion other)
        {
            // An invalid parsed version equals one built from "0.0", since both hold four zeros.
            return (other != null) && (CompareTo(other) == 0);
        }

        public override string ToString()
        {
            if (!IsValid)
            {
                return "-";
            }

            return Revision > 0
                       ? string.Format(CultureInfo.InvariantCulture, "{0}.{1:D2}.{2:D2}.{3:D5}", this.Major, this.Minor, this.Patch, this.Revision)
                       : string.Format(CultureInfo.InvariantCulture, "{0}.{1:D2}.{2:D2}", this.Major, this.Minor, this.Patch);
        }
    }
}

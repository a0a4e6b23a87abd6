/*
 * Pairs a culture with a non-empty set of versions so that such pairs can be ordered and compared.
 * Instances sort by ordinal culture name and then by their latest version. Equality checks the
 * culture and the whole version set through IstaSoftwareHelper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class CultureSpecificVersionInfo : ICultureSpecificVersionInfo
    {
        public CultureSpecificVersionInfo(CultureInfo cultureInfo, IEnumerable<IIstaVersion> versions)
        {
            if (cultureInfo == null)
            {
                throw new ArgumentNullException("cultureInfo");
            }

            if (versions == null)
            {
                throw new ArgumentNullException("versions");
            }

            if (!versions.Any())
            {
                throw new ArgumentException("Argument 'versions' must not be empty.");
            }

            this.Culture = cultureInfo;
            // OrderBy is deferred, so this sorted view re-reads the passed sequence each time it
            // is enumerated rather than keeping a snapshot.
            this.Versions = versions.OrderBy(iistaVersion => iistaVersion);
        }
        public CultureInfo Culture { get; private set; }

        public IEnumerable<IIstaVersion> Versions { get; private set; }

        public IIstaVersion LatestVersion { get { return Versions.OrderByDescending(iistaVersion => iistaVersion).FirstOrDefault(); } }

        /// <summary>
        /// Null sorts before any instance, and "de-DE" sorts before "en-US". Only the latest
        /// versions are compared, so two instances can compare as 0 and still be unequal under
        /// Equals when their older versions differ.
        /// </summary>
        public int CompareTo(ICultureSpecificVersionInfo other)
        {
            if (other == null)
            {
                return 1;
            }

            int cultureComparisonResult = String.Compare(Culture.Name, other.Culture.Name, StringComparison.Ordinal);
            if (cultureComparisonResult != 0)
            {
                return cultureComparisonResult;
            }
            
            return LatestVersion.CompareTo(other.LatestVersion);
        }

        public bool Equals(ICultureSpecificVersionInfo other)
        {
            return other != null
                   && Culture.Equals(other.Culture)
                   && IstaSoftwareHelper.AreVersionsEqual(Versions,other.Versions);
        }
    }
}

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// The language dependent ista version list.
    /// </summary>
    internal class LocalizedIstaVersions : IEquatable<ILocalizedIstaVersions>, ILocalizedIstaVersions
    {
        /// <summary>
        /// The culture specific ista versions.
        /// </summary>
        private readonly List<ICultureSpecificVersionInfo> cultureSpecificIstaVersions = new List<ICultureSpecificVersionInfo>();

        /// <summary>
        /// Gets the cultures.
        /// </summary>
        /// <value>
        /// The cultures.
        /// </value>
        internal IEnumerable<CultureInfo> Cultures
        {
            get
            {
                // Deferred query: it reflects the list as it is when enumerated, not when the
                // property is read.
                return this.cultureSpecificIstaVersions.Select(item => item.Culture);
            }
        }

        /// <summary>
        /// Indicates whether the current object is equal to another instance.
        /// </summary>
        /// <param name="other">The instance to compare with.</param>
        /// <returns>
        /// Return true if both instances contain equal culture specific versions in the same order; otherwise, false.
        /// </returns>
        public bool Equals(ILocalizedIstaVersions other)
        {
            if (other is LocalizedIstaVersions liv)
            {
                // Equality is order-sensitive, so call Sort on both sides first if order should
                // not matter. Only another LocalizedIstaVersions can be equal; any other
                // ILocalizedIstaVersions, and null, give false.
                return this.cultureSpecificIstaVersions.SequenceEqual(liv.cultureSpecificIstaVersions);
            }

            return false;
        }

        /// <inheritdoc />
        public IEnumerator<ICultureSpecificVersionInfo> GetEnumerator()
        {
            return this.cultureSpecificIstaVersions.GetEnumerator();
        }

        /// <summary>
        /// Gets the version by language.
        /// </summary>
        /// <param name="cultureInfo">The culture information.</param>
        /// <returns>
        /// An IIstaVersion instance.
        /// </returns>
        public IIstaVersion GetVersionByCulture(CultureInfo cultureInfo)
        {
            var cultureSpecificVersionInfo = this.cultureSpecificIstaVersions.FirstOrDefault(item => item.Culture.Equals(cultureInfo));
            // Returns null when no entry exists for the culture.
            return cultureSpecificVersionInfo?.LatestVersion;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var versionsAsString = this.cultureSpecificIstaVersions.Select(versionInfo =>
                                                                                  string.Format(
                                                                                                  CultureInfo.InvariantCulture,
                                                                                                  "{0}:[{1}]",
                                                                                                  versionInfo.Culture.Name,
                                                                                                  string.Join(", ", versionInfo.Versions)));

            // Produces text such as "[de-DE:[a, b], en-GB:[c]]", with invariant formatting, so the
            // output does not depend on the current culture.
            return string.Format(CultureInfo.InvariantCulture, "[{0}]", string.Join(", ", versionsAsString));
        }

        /// <inheritdoc />
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.cultureSpecificIstaVersions.GetEnumerator();
        }

        /// <summary>
        /// Adds the specified key.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        /// <exception cref="System.ArgumentNullException">
        /// key
        /// or
        /// value
        /// </exception>
        internal void Add(CultureInfo key, IIstaVersion value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            // Existing entries are matched by culture name, so two CultureInfo objects with the
            // same name share one entry.
            var cultureSpecificVersionInfo = this.cultureSpecificIstaVersions.FirstOrDefault(item => item.Culture.Name.Equals(key.Name));
            if (cultureSpecificVersionInfo == null)
            {
                cultureSpecificVersionInfo = new CultureSpecificVersionInfo(key, new[] { value });
            }
            else
            {
                this.cultureSpecificIstaVersions.Remove(cultureSpecificVersionInfo);
                // The new version goes first and Union drops any already present. The old entry is
                // removed and a new one appended, so the updated culture moves to the end of the
                // list until Sort is called again.
                cultureSpecificVersionInfo = new CultureSpecificVersionInfo(key, new[] { value }.Union(cultureSpecificVersionInfo.Versions));
            }

            this.cultureSpecificIstaVersions.Add(cultureSpecificVersionInfo);
        }

        /// <summary>
        /// Sorts this instance.
        /// </summary>
        internal void Sort()
        {
            // Uses the default comparer, so the element type must implement IComparable or
            // List.Sort throws InvalidOperationException.
            this.cultureSpecificIstaVersions.Sort();
        }
    }
}

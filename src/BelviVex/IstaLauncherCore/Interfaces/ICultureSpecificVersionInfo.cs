/*
 * Groups the versions available for one culture and singles out the latest one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    /// <summary>
    /// Equality and ordering let instances be de-duplicated and sorted, for example inside an
    /// ILocalizedIstaVersions collection.
    /// </summary>
    public interface ICultureSpecificVersionInfo :
        IEquatable<ICultureSpecificVersionInfo>,
        IComparable<ICultureSpecificVersionInfo>
    {
        CultureInfo Culture { get; }

        IEnumerable<IIstaVersion> Versions { get; }

        IIstaVersion LatestVersion { get; }
    }
}

/*
 * Collection of per-culture version entries that can be enumerated and compared for equality.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;


namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    public interface ILocalizedIstaVersions :
        IEquatable<ILocalizedIstaVersions>,
        IEnumerable<ICultureSpecificVersionInfo>
    {
        /// <summary>
        /// Looks up the version recorded for the given culture.
        /// </summary>
        IIstaVersion GetVersionByCulture(CultureInfo cultureInfo);
    }
}

using IXVIVAN.BelviVex.TricLogging;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal partial class PackageAvailabilityChecker
    {
        /// <summary>
        /// A localized package becomes required when one of its cultures is a subscribed language,
        /// so that a missing package of a subscribed language stops the installation. Every other
        /// package keeps the flag its metadata gives.
        /// </summary>
        private static void MarkPackageAsRequiredIfNecessary(IIstaPackage package, IEnumerable<CultureInfo> specificAboLanguages)
        {
            if (!(package is IstaPackage istaPackage) || istaPackage.IsRequired || istaPackage.Cultures == null || specificAboLanguages == null
                || (package.Type.Value != PackageTypeBase.DiagnoseLocalizedData && package.Type.Value != PackageTypeBase.DiagnoseLocalizedDataDelta))
            {
                return;
            }

            if (istaPackage.CultureInfos.Any(culture => specificAboLanguages.Contains(culture)))
            {
                TricLogger.Debug("PackageAvailabilityChecker.MarkPackageAsRequiredIfNecessary", "Package '{0}' is required for a subscribed language.", package.PackageName);
                istaPackage.IsRequired = true;
            }
        }
    }
}

using System.Collections.Generic;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// Interface expressing a package info collection containing collections for directories and files.
    /// </summary>
    public interface ISwiPackagesInfo
    {
        /// <summary>
        /// Gets the list of Packages.
        /// </summary>
        IEnumerable<ISwiPackage> Packages { get; }
    }

}

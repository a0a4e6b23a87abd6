using System.Collections.Generic;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// Interface expressing a individual package containing collections for directories and files.
    /// </summary>
    public interface ISwiPackage
    {
        /// <summary>
        /// Gets the list of Directories.
        /// </summary>
        IEnumerable<ISwiDirectory> Directories { get; }

        /// <summary>
        /// Gets the list of Files.
        /// </summary>
        IEnumerable<ISwiFile> Files { get; }

        /// <summary>
        /// Gets the name of the Package.
        /// </summary>
        string Name { get; }
    }
}

using System;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// Interface expressing a directory in a directory structure for deserialisation.
    /// </summary>
    public interface ISwiDirectory
    {
        /// <summary>
        /// Gets the name of the Operation.
        /// </summary>
        String Operation { get; }

        /// <summary>
        /// Gets the name of the Source.
        /// </summary>
        String Source { get; }

        /// <summary>
        /// Gets the name of the Target.
        /// </summary>
        String Target { get; }
    }
}

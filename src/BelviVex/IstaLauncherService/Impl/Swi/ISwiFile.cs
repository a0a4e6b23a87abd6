using System;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    /// <summary>
    /// Interface expressing a file in a directory structure for deserialisation.
    /// </summary>
    public interface ISwiFile
    {
        /// <summary>
        /// Gets the file checksum.
        /// </summary>
        String Checksum { get; }

        /// <summary>
        /// Delta-update fields: the checksum of the delta file, and the name and checksum of the
        /// previous file it applies to.
        /// </summary>
        String ChecksumDelta { get; }

        String ChecksumPrev { get; }

        String FilenamePrev { get; }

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

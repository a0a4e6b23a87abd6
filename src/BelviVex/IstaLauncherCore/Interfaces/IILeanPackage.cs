using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Interfaces
{
    /// <summary>Interface to extract the Data from an Package from meltaNex.</summary>
    public interface IILeanPackage
    {
        /// <summary>Gets the Availability of the Package.</summary>
        string Availability { get; }

        /// <summary>Gets the version of the Package this Package is based upon.</summary>
        string BasedUpon { get; }

        /// <summary>Gets the Checksum of the Package.</summary>
        /// <returns>The checksum for the Package.</returns>
        string CheckSum { get; }

        /// <summary>Gets the FileName of the ZIP file which contains the contents of the Package.</summary>
        /// <returns>The filename of the Package.</returns>
        string FileName { get; }

        /// <summary>Gets the file size of the Package.</summary>
        long FileSize { get; }

        /// <summary>Gets if the Package is forced to be updated or not.</summary>
        bool IsForced { get; }

        /// <summary>Gets the Name of the Package.</summary>
        string Name { get; }

        /// <summary>Gets what other packages are required to have been downloaded before this package can be installed.</summary>
        string Requires { get; }

        /// <summary>Gets the system to which the Package belongs.</summary>
        string System { get; }

        /// <summary>Gets the type file of the Packages file (ZIP or else).</summary>
        int FileType { get; }

        /// <summary>Gets the Url to download the package.</summary>
        Uri Url { get; }

        /// <summary>Gets the Version of the Package.</summary>
        string Version { get; }

        /// <summary>Gets the FieldVerfication Property of the Package.</summary>
        bool FieldVerification { get; }
    }
}

using System;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    /// <summary>
    /// This exception is raised, if the download of a file fails.
    /// </summary>
    public class DownloadPackageException : Exception
    {
        /// <summary>
        /// The ISTA packaging model that causes the failed download.
        /// </summary>
        public IIstaPackage Package
        {
            get; private set;
        }

        /// <summary>
        /// Package stays null when this constructor is used.
        /// </summary>
        public DownloadPackageException()
        {

        }

        /// <summary>
        /// The failed package can be read by whoever catches the exception.
        /// </summary>
        public DownloadPackageException(IIstaPackage package)
        {
            Package = package;
        }
    }
}

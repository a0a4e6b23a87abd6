/*
 * Exception listing the packages found missing. It can be built empty, from one package, or from a
 * sequence, and always exposes its list through MissingPackages.
 */
using System;
using System.Collections.Generic;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class MissingMeltaNexPackageException : Exception
    {
        private readonly List<IIstaPackage> missingPackages = new List<IIstaPackage>();

        public MissingMeltaNexPackageException()
        {
        }

        public MissingMeltaNexPackageException(IIstaPackage missingPackage)
        {
            // A null package is added as a null entry.
            missingPackages.Add(missingPackage);
        }

        public MissingMeltaNexPackageException(IEnumerable<IIstaPackage> missingPackages)
        {
            // AddRange throws ArgumentNullException if the sequence itself is null.
            this.missingPackages.AddRange(missingPackages);
        }

        /// <summary>
        /// Returns the internal list, which is empty after the parameterless constructor.
        /// </summary>
        public IEnumerable<IIstaPackage> MissingPackages { get { return missingPackages; } }
    }
}

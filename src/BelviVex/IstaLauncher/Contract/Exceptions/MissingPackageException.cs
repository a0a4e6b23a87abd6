/*
 * Exception that only passes a package to PackageExceptionBase. That base stores it in Package and
 * writes it into the serialized data.
 */
using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    [Serializable]
    public class MissingPackageException : PackageExceptionBase
    {
        public MissingPackageException(IIstaPackage package)
                : base(package)
        {
        }

        /// <summary>
        /// Deserialization constructor: the base class reads the package back from the "package"
        /// entry.
        /// </summary>
        public MissingPackageException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

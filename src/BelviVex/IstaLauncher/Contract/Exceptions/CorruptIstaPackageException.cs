/*
 * Exception that only passes a package to PackageExceptionBase. That base keeps it in Package and
 * writes it into the serialized data.
 */
using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    [Serializable]
    public class CorruptIstaPackageException : PackageExceptionBase
    {
        public CorruptIstaPackageException(IIstaPackage package)
                : base(package)
        {
        }

        /// <summary>
        /// Deserialization constructor: the base class reads the package back from the "package"
        /// entry.
        /// </summary>
        public CorruptIstaPackageException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

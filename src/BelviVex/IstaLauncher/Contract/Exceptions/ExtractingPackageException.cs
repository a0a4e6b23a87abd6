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
    public class ExtractingPackageException : PackageExceptionBase
    {
        public ExtractingPackageException(IIstaPackage package)
                : base(package)
        {
        }

        /// <summary>
        /// Deserialization constructor: the base class restores Package from the "package" entry.
        /// </summary>
        public ExtractingPackageException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

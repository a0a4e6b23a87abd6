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
    public class InvalidPackageSignatureException : PackageExceptionBase
    {
        public InvalidPackageSignatureException(IIstaPackage package)
                : base(package)
        {
        }

        /// <summary>
        /// Deserialization constructor: the base class restores Package from the "package" entry.
        /// </summary>
        public InvalidPackageSignatureException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

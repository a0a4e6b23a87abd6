using System;
using System.Runtime.Serialization;
using IXVIVAN.BelviVex.TricPackaging.Classes;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    /// <summary>
    /// Base for per-package errors; the package is stored under the name "package" for
    /// serialization. The package class is a known type here because a fault detail's serializer
    /// takes none from the contract under Mono.
    /// </summary>
    [Serializable]
    [KnownType(typeof(IstaPackage))]
    public abstract class PackageExceptionBase : Exception
    {
        protected PackageExceptionBase(IIstaPackage package)
        {
            Package = package;
        }

        protected PackageExceptionBase(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
            // The stored type must itself be serializable or deserialization fails here.
            Package = (IIstaPackage)info.GetValue("package", typeof(IIstaPackage));
        }

        public IIstaPackage Package { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null) throw new ArgumentNullException("info");

            // Stored as IIstaPackage so the constructor above reads it back with the same type.
            info.AddValue("package", this.Package, typeof(IIstaPackage));
            base.GetObjectData(info, context);
        }
    }
}

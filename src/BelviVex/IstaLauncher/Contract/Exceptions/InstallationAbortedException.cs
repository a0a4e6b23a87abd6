/*
 * Exception with no message, package or other data of its own, derived straight from Exception.
 */
using System;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    [Serializable]
    public class InstallationAbortedException : Exception
    {
        public InstallationAbortedException()
        {
        }

        /// <summary>
        /// Protected, so only the serialization runtime or a subclass can rebuild it from
        /// serialized data.
        /// </summary>
        protected InstallationAbortedException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

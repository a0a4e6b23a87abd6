using System;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    /// <summary>
    /// Carries the version and name of a delta package whose databases did not fit the update. Serializable so it can cross process boundaries as a fault detail.
    /// </summary>
    [Serializable]
    public class DeltaDbUpdateArgumentException : Exception
    {
        public DeltaDbUpdateArgumentException(string message)
                : base(message)
        {
        }

        protected DeltaDbUpdateArgumentException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

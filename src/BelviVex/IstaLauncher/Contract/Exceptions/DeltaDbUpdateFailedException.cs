using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    /// <summary>
    /// Names the delta package whose database update failed and was rolled back. Serializable so it can cross process boundaries as a fault detail.
    /// </summary>
    [Serializable]
    public class DeltaDbUpdateFailedException : Exception
    {
        public DeltaDbUpdateFailedException(string packageName)
                : base(string.Format(CultureInfo.InvariantCulture, "The database update of delta package '{0}' failed.", packageName))
        {
        }

        protected DeltaDbUpdateFailedException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

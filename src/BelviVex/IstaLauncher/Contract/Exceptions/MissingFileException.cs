using System;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    /// <summary>
    /// Names the file that a package step needed and did not find. Serializable so it can cross process boundaries as a fault detail.
    /// </summary>
    [Serializable]
    public class MissingFileException : Exception
    {
        public MissingFileException(string message)
                : base(message)
        {
        }

        protected MissingFileException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

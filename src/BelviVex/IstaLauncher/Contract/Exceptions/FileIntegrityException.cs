using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions
{
    /// <summary>
    /// Names the file whose checksum did not match. Serializable so it can cross process boundaries as a fault detail.
    /// </summary>
    [Serializable]
    public class FileIntegrityException : Exception
    {
        public FileIntegrityException(string fileName)
                : base(string.Format(CultureInfo.InvariantCulture, "The checksum of file '{0}' does not match.", fileName))
        {
        }

        protected FileIntegrityException(SerializationInfo info, StreamingContext context)
                : base(info, context)
        {
        }
    }
}

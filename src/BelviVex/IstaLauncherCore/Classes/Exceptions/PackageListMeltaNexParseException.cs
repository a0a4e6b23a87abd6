/*
 * Parse exception that can wrap the error that caused it. The default constructor carries neither
 * a message nor an inner exception.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class PackageListMeltaNexParseException : Exception
    {
        public PackageListMeltaNexParseException()
        {
        }
        public PackageListMeltaNexParseException(string message, Exception innerException)
                : base(message, innerException)
        {
        }
   
    }
}

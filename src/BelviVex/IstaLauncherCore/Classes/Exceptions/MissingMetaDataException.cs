/*
 * Exception with no message or data of its own; only its type tells the caller what failed.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class MissingMetaDataException : Exception
    {
        public MissingMetaDataException()
        {
        }
    }
}

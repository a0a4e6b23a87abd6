/*
 * Exception with no message or data of its own; only its type identifies the failure.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class TempAndDownloadNotOnSameDriveException : Exception
    {
        public TempAndDownloadNotOnSameDriveException() {}
    }
}

/*
 * Exception naming the shared storage path that could not be used. The path is null when the
 * parameterless constructor is used.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class SharedStorageNotAvailableException : Exception
    {
        public string SharedStoragePath { get; private set; }

        public SharedStorageNotAvailableException() {}

        public SharedStorageNotAvailableException(string sharedStoragePath)
        {
            this.SharedStoragePath = sharedStoragePath;
        }
    }
}

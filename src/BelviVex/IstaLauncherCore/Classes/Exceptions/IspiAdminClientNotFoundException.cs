/*
 * Exception type that carries only an optional message and adds no fields or behavior of its own.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class IspiAdminClientNotFoundException : Exception
    {
        public IspiAdminClientNotFoundException()
        {
        }

        public IspiAdminClientNotFoundException(string message)
            : base(message)
        {
        }
    }
}

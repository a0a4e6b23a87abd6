/*
 * Permits access only when two assemblies carry byte-for-byte equal public keys, and a
 * SecurityException raised while reading the keys is logged and gives false.
 */
namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    using IXVIVAN.meltaNex.CommonServices.Logging;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Security;

    internal class SecureAccessHelper
    {
        internal static bool IsCodeAccessPermitted(Assembly callingAssembly, Assembly executingAssembly)
        {
            try
            {
                // GetPublicKey returns the full key, not the token, so both variables hold
                // complete keys.
                var currentAssemblyPublicKeyToken = callingAssembly.GetName().GetPublicKey();
                var executingAssemblyPublicKeyToken = executingAssembly.GetName().GetPublicKey();
                // SequenceEqual also requires both arrays to have the same length.
                return currentAssemblyPublicKeyToken.SequenceEqual(executingAssemblyPublicKeyToken);
            }
            catch (SecurityException ex)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0131, nameof(SecureAccessHelper) + "." + nameof(IsCodeAccessPermitted), "Public key token not provided.", EventKind.Technical, LogLevel.Error, ex);
            }

            return false;
        }
    }
}

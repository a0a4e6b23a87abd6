using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using Microsoft.Win32;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    internal static class MachineIdentifier
    {
        /// <summary>
        /// The GUID Windows keeps for this installation, read from the 64-bit view so that a 32-bit
        /// process is not redirected to Wow6432Node. Empty if it is missing.
        /// </summary>
        internal static string GetMachineGuid()
        {
            return new RegistryAccess().GetLocalMachineValueIfKeyExists(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid", RegistryView.Registry64);
        }
    }
}

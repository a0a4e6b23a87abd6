/*
 * Win32 interop for SetThreadExecutionState, which keeps the system or the display awake. Its
 * flags are OR'd together.
 */
using System.Runtime.InteropServices;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Combined with the other flags, this keeps the requested state until the next call that
        /// passes ES_CONTINUOUS. Without it, the call only resets the idle timer once.
        /// </summary>
        public const uint ES_CONTINUOUS = 2147483648;
        public const uint ES_SYSTEM_REQUIRED = 1;
        public const uint ES_DISPLAY_REQUIRED = 2;

        /// <summary>
        /// Returns the previous execution state, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);
    }
}

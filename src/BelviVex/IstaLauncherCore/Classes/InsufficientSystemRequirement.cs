/*
 * Bit flags for failed hardware checks, combined with bitwise OR. The combined members overlap the
 * single ones: 22 contains the bits 2 and 4, and 50 contains 2, so HasFlag(CpuCore) is true for
 * CpuFrequencyEightCore.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    [Flags]
    public enum InsufficientSystemRequirement
    {
        HddSize = 1,
        MemorySize = 2,
        CpuCore = 4,
        CpuFrequency = 8,
        CpuFrequencyEightCore = 22,
        CpuEightCore = 50
    }
}

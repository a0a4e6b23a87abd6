/*
 * Numbering follows Win32 TOKEN_ELEVATION_TYPE: Full is an elevated token, Limited a filtered one.
 */
namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal enum TokenElevationType
    {
        TokenElevationTypeDefault = 1,
        TokenElevationTypeFull = 2,
        TokenElevationTypeLimited = 3
    }
}

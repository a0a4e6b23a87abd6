/*
 * Database kinds; the Delta members name the incremental form of the base kind.
 */
namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    public enum DatabaseTypes
    {
        /// <summary>
        /// Unknown is zero, so it is also the default value of an uninitialised field.
        /// </summary>
        Unknown,
        DiagDocDb,
        DiagDocDbDelta,
        DiaUpdate,
        StreamDataPrimitive,
        XmlValuePrimitive,
        StreamDataPrimitiveDelta,
        XmlValuePrimitiveDelta
    }
}

/*
 * Declares a package type as a base kind plus an optional inline kind, and the two enumerations
 * that supply those values.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaPackageType
{
    InlinePackageType? InlineType { get; }
    PackageTypeBase Value { get; }
}

/// <summary>
/// Values follow declaration order from UnknownPackageType = 0, so a default value reads as
/// unknown, and inserting a member renumbers every later one.
/// </summary>
public enum PackageTypeBase
{
    UnknownPackageType = 0,

    IcomFirmware,
    IcomFirmwareNext,
    DiagnoseData,
    DiagnoseDataDelta,
    DiagnoseLocalizedData,
    DiagnoseLocalizedDataDelta,
    SwiData,
    SwiDataDelta,
    SwiDataMR,
    SwiDataRSU,
    LogisticBase,
    SystemTs,
    SystemPatch,
    System,
    Meta,
    InlinePackage,
    SwiSystem,
    LogisticData,
    EgsLogisticData
}

/// <summary>
/// Some names, such as SwiData, also appear in PackageTypeBase with different numbers: SwiData is 2
/// here and 7 there. Convert between the two enums by name, not by cast.
/// </summary>
public enum InlinePackageType
{
    ExecutionBreak = 0,
    OnlinePatch,
    SwiData,
    SwiDataRSU,
    SwiDataMR,
    LogisticBase,
    Tele
}

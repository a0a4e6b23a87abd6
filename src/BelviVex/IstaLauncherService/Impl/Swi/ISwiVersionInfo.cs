/*
 * Declares a read-only set of eight string properties that describe a version, its release,
 * system, mode and production state.
 */
namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi;
public interface ISwiVersionInfo
{
    string Description { get; }
    string InitialVersion { get; }
    string IstaRelease { get; }
    string IstaSystem { get; }
    string Mode { get; }
    string ProductionState { get; }
    string Type { get; }
    string Version { get; }
}

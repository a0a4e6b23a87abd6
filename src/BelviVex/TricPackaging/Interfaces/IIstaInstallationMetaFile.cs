/*
 * Declares an installation meta file, which exposes only its file path.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaInstallationMetaFile
{
    string FilePath { get; }
}

/*
 * Read-only metadata of one database file: kind, accessibility, encryption, creation time,
 * language, version parts and location.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    public interface IDatabaseInformation
    {
        DatabaseTypes DatabaseType { get; }
        bool IsAccessible { get; }
        bool IsEncrypted { get; }
        DateTime DatabaseCreationDateTime { get; }
        string Language { get; }
        string VersionString { get; }
        int BuildNumber { get; }
        int MinorVersion { get; }
        int MajorVersion { get; }
        Uri FilePath { get; }
    }
}

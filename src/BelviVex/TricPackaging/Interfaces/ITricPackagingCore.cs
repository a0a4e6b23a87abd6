/*
 * Declares two operations: decompressing a package file into a folder with progress, and parsing a
 * package structure string into a package group. In the parse, releasedFiles defaults to null and
 * validationDepth defaults to -1.
 */
using System.Collections.Generic;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface ITricPackagingCore
{
    void Decompress(string packageFileName, string destinationPath, IProgressListener listener);

    IIstaPackageGroup DeserializeIstaPackageStructure(
        string packageStructure,
        IEnumerable<string> releasedFiles = null,
        int validationDepth = -1);
}

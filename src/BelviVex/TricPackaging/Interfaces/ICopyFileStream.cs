/*
 * Declares one operation that copies one stream into another and reports progress to a listener.
 */
using System.IO;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface ICopyFileStream
{
    void CopyStream(Stream packageSource, Stream packageTarget, IProgressListener listener);
}

/*
 * Declares a four-part version that can be ordered and compared for equality, and has a validity
 * flag.
 */
using System;

namespace IXVIVAN.BelviVex.TricPackaging.Interfaces;

public interface IIstaVersion : IComparable<IIstaVersion>, IEquatable<IIstaVersion>
{
    bool IsValid { get; }
    int Major { get; }
    int Minor { get; }
    int Patch { get; }
    int Revision { get; }
}

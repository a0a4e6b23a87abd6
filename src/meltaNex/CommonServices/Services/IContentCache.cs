using System;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    /// <summary>
    /// Untyped base, so that caches of different content types can be kept in one collection.
    /// </summary>
    interface IContentCache
    {
    }

    /// <summary>
    /// Typed cache that keeps content together with a UTC timestamp, stored by the caller on write.
    /// </summary>
    interface IContentCache<T> : IContentCache
    {
        DateTime UtcTimeStamp { get; }
        T ReadContent();
        void WriteContent(T content, DateTime utcTimeStamp);
    }
}

/*
 * Holds one value of type T together with the UTC timestamp it was written under. A reader-writer
 * lock lets reads of the content and the timestamp run concurrently, while each write is
 * exclusive. WriteContent compares timestamps to decide whether a new value replaces the stored
 * one. ReadContent and UtcTimeStamp only return the stored fields.
 */
using System.Threading;
using System;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Services
{
    internal class MemoryCache<T> : IContentCache<T>, IContentCache
    {
        private T _content;

        /// <summary>
        /// A static field in a generic class exists once per closed type, so every
        /// MemoryCache&lt;T&gt; with the same T shares this lock even though each instance keeps
        /// its own content.
        /// </summary>
        private static readonly ReaderWriterLockSlim readerWriterLockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// MinValue marks a cache that has never been written. A write stamped with MinValue is
        /// still ignored, because MinValue is not newer than MinValue and is not after the current
        /// time.
        /// </summary>
        private DateTime _timestamp = DateTime.MinValue;

        public DateTime UtcTimeStamp
        {
            get
            {
                readerWriterLockSlim.EnterReadLock();
                try
                {
                    return _timestamp;
                }
                finally
                {
                    readerWriterLockSlim.ExitReadLock();
                }
            }
        }

        public T ReadContent()
        {
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, "MemoryCache.ReadContent", "Getting content from memory cache", EventKind.Technical, LogLevel.Info);

            readerWriterLockSlim.EnterReadLock();
            try
            {
                return _content;
            }
            finally
            {
                readerWriterLockSlim.ExitReadLock();
            }
        }

        public void WriteContent(T content, DateTime utcTimeStamp)
        {
            readerWriterLockSlim.EnterWriteLock();
            try
            {
                // The new value is skipped only when the stored stamp is at least as new and not
                // in the future. Example: stored 10:00, incoming 09:00, now 11:00 keeps the old
                // value; stored 12:00 (future), incoming 09:00, now 11:00 replaces it.
                if (!(_timestamp >= utcTimeStamp && _timestamp <= DateTime.UtcNow))
                {
                    _content = content;
                    _timestamp = utcTimeStamp;
                }
            }
            finally
            {
                readerWriterLockSlim.ExitWriteLock();
            }
        }
    }
}

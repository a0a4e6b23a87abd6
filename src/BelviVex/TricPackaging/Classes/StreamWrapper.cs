/*
 * Copies one stream to another in chunks and reports progress as a fraction of a size. When
 * AllFileSize is set, the counters run on across calls, so several copies report against one
 * total. When it is 0, each call measures its source and starts its counters from zero.
 */
namespace IXVIVAN.BelviVex.TricPackaging.Classes
{
    using System;
    using System.IO;
    using IXVIVAN.BelviVex.TricPackaging.Interfaces;

    public class StreamWrapper : ICopyFileStream
    {
        private const long PrefferedBufferSize = 32768;

        private const long StandardBufferSize = 4096;

        private long bytesWritten;

        private long bytesWrittenPerStep;

        public long AllFileSize { get; set; }

        public void CopyStream(Stream packageSource, Stream packageTarget, IProgressListener listener)
        {
            var size = this.AllFileSize > 0 ? this.AllFileSize : packageSource.Length;
            // The buffer is the whole size when below 4096 bytes, 32768 above 32768, and otherwise
            // 4096: 1000 gives 1000, 10000 gives 4096, 100000 gives 32768. A size of 0 gives an
            // empty buffer, so Read returns 0 and nothing is copied.
            byte[] cache = new Byte[size < StandardBufferSize ? size : size > PrefferedBufferSize ? PrefferedBufferSize : StandardBufferSize];

            // Progress is reported about once per 1% of size. Below 100 bytes this is 0, so every
            // chunk reports.
            var bytesWrittenPerChange = size / 100;
            if (this.AllFileSize == 0)
            {
                this.bytesWrittenPerStep = 0;
                this.bytesWritten = 0;
            }

            int numRead;
            while ((numRead = packageSource.Read(cache, 0, cache.Length)) > 0)
            {
                packageTarget.Write(cache, 0, numRead);
                this.bytesWrittenPerStep += numRead;

                // Bytes move into bytesWritten only when a report is due, so a final stretch under
                // the threshold is never reported. Example: size 1,000,000 gives a threshold of
                // 10,000; each 32768-byte chunk exceeds it and reports 0.032768, then 0.065536.
                if ((this.bytesWrittenPerStep <= bytesWrittenPerChange) || (this.bytesWritten > size))
                {
                    continue;
                }

                this.bytesWritten += this.bytesWrittenPerStep;
                if (listener != null)
                {
                    listener.NotifyAboutProgressChanged((1.0 * this.bytesWritten) / size);
                }

                this.bytesWrittenPerStep = 0;
            }
        }
    }
}

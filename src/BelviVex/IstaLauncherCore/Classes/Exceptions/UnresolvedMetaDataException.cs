/*
 * Exception that collects the names of metadata files that could not be resolved, copying them
 * into its own list.
 */
using System;
using System.Collections.Generic;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions
{
    public class UnresolvedMetaDataException : Exception
    {
        private readonly List<string> metaDataFiles = new List<string>();

        public UnresolvedMetaDataException(IEnumerable<string> metaDataFiles)
        {
            // A null sequence gives an empty list instead of throwing, so MetaDataFiles is never
            // null.
            if (metaDataFiles != null)
            {
                this.metaDataFiles.AddRange(metaDataFiles);
            }
        }

        public IEnumerable<string> MetaDataFiles { get { return metaDataFiles; } }
    }
}

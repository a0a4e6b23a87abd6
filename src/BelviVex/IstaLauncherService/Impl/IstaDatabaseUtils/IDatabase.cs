/*
 * Applies delta files to a database given by URI.
 */
using System;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    public interface IDatabase
    {
        void UpdateDatabase(Uri originalDb, Uri deltaDb, Uri deltaDiagDocDb);
    }
}

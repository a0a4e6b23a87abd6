namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    using IstaLauncherCore.Classes.IstaDatabaseUtils;
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Provides the update of a database with its delta databases.
    /// </summary>
    public class Database : IDatabase
    {        
        /// <summary>
        /// Updates the database.
        /// </summary>
        /// <param name="originalDb">The original database.</param>
        /// <param name="deltaDb">The delta database.</param>
        /// <param name="deltaDiagDocDb">The delta diag document database.</param>
        public void UpdateDatabase(Uri originalDb, Uri deltaDb, Uri deltaDiagDocDb)
        {
            IstaDatabaseUpdateUtils.UpdateDatabase(originalDb, deltaDb, deltaDiagDocDb);
        }
    }
}

/*
 * Applies delta SQLite files to an original database file in place, choosing one of three update
 * paths by database type, language and version, and otherwise throwing an ArgumentException that
 * lists the mismatching files. Each path first deletes the rows that the delta replaces or
 * removes, then copies delta rows into the original, swaps out whole tables where needed, and
 * finally runs ANALYZE. Most helpers take file Uris and open their own connections through
 * BuildConnectionString, with delta files read-only and the original writable, and they wrap their
 * writes in a transaction on the original. The steps must run in the order UpdateDatabase calls
 * them, because the inserts expect the old versions of changed rows to be gone already. The static
 * constructor fills the shared set of tables that are replaced wholesale and registers a custom
 * LOWER function that the full-text rebuild relies on.
 */
using IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils;
using IXVIVAN.BelviVex.TricLogging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes.IstaDatabaseUtils
{
    /// <summary>
    /// Holds no instance state. The only shared state is the static table set and the LOWER
    /// function that is registered when the type is first used.
    /// </summary>
    public  static class IstaDatabaseUpdateUtils
    {

        /// <summary>
        /// Upper-case names of tables that ReplaceTables clears and refills in full from the delta
        /// DiagDoc file, and that UpdateTableEntries therefore skips. The set uses the default
        /// case-sensitive comparer, so it matches the upper-cased names from
        /// GetTableNamesOfDatabase only because every entry here is already upper-case.
        /// </summary>
        static readonly HashSet<string> TablesToReplaceCompletely;


        /// <summary>
        /// Runs once before the first member of the class is used, so the table set and the LOWER
        /// registration exist before any update step.
        /// </summary>
        static IstaDatabaseUpdateUtils()
        {
            TablesToReplaceCompletely = new HashSet<string>(new[]{
                    // General Tables
                    "CODEASSIGNMENT", "ISOTERM", "VINRANGES", "XEP_COUNTRIES", "XEP_INFOFORMATS", "XEP_LAYOUTS", "XEP_NODECLASSES", "XEP_WSCONFIGFILTERS",
                    // DiagDoc Database Tables
                    "XEP_VEHICLES", "XEP_PERCEIVEDSYMPTOMS",
                    // ReplacementDatabase
                    "RG_ECUFAULT_DOCIDS","RG_VERSION"
                });
            
           // Registers SQLiteLower with System.Data.SQLite so that LOWER(...) in SQL runs the C#
           // invariant-culture lowering instead of SQLite's built-in LOWER, which only folds ASCII
           // letters. RebuildFullTextSearchIndex uses it when it fills the fts table.
           SQLiteFunction.RegisterFunction(typeof(SQLiteLower));
        }


        /// <summary>
        /// Returns a <see cref="IDatabaseInformation"/>-Object which contains all information from the given <see cref="Uri"/>-Object
        /// </summary>
        /// <param name="databaseFileUri">The <see cref="Uri"/>-Object that points to a sqlite database file</param>
        /// <returns>An <see cref="IDatabaseInformation"/>-Object with all data available.</returns>
        public static IDatabaseInformation GetDatabaseInformation(Uri databaseFileUri)
        {
            // Thin pass-through. BuildConnectionString also calls it, so the file's information is
            // read again each time a connection string is built.
            return DatabaseInformation.GetDatabaseInformation(databaseFileUri);
        }


        /// <summary>
        /// Update's a given SQLite Iso-Term database with a given delta sqlite file.
        /// </summary>
        /// <param name="originalDb">Filepath to the original isdatabase file</param>
        /// <param name="deltaDb">Filepath to the delta isdatabase file</param>
        /// <param name="deltaDiagDocDb">If <see cref="DatabaseInformation.DatabaseType"/> is <see cref="DatabaseTypes.DiagDocDb"/> -> Delta diagdock Db.sqlite filepath required, else null</param>
        public static void UpdateDatabase(Uri originalDb, Uri deltaDb, Uri deltaDiagDocDb)
        {
            var deltaProcessStringBuilder = new StringBuilder();
            // The stopwatch starts before the database information is read, so the time logged at
            // the end covers the whole update, including the checks.
            var watch = new Stopwatch();
            watch.Start();
            deltaProcessStringBuilder.AppendLine().Append("*******************************************************************************").AppendLine();
            deltaProcessStringBuilder.Append("Processing Delta Update on ").Append(originalDb.LocalPath).AppendLine();
            deltaProcessStringBuilder.Append("*******************************************************************************").AppendLine();

            TricLogger.Info("IsarDatabaseUpdate.UpdateDatabase()", deltaProcessStringBuilder.ToString());

            // Type, language and version of both files decide which branch below runs. Nothing has
            // been written to any file at this point.
            IDatabaseInformation dbInfoOriginalDb = DatabaseInformation.GetDatabaseInformation(originalDb);
            IDatabaseInformation dbInfoDelteDb = DatabaseInformation.GetDatabaseInformation(deltaDb);
            IDatabaseInformation dbInfoDeltaDiagDocDb = null;
            LogDbInfo(dbInfoOriginalDb);
            LogDbInfo(dbInfoDelteDb);

            // The third file is needed only for the DiagDoc path. When it is null,
            // dbInfoDeltaDiagDocDb stays null and the first branch's null check rejects that path.
            if (deltaDiagDocDb != null)
            {
                dbInfoDeltaDiagDocDb = DatabaseInformation.GetDatabaseInformation(deltaDiagDocDb);
                LogDbInfo(dbInfoDeltaDiagDocDb);
            }

            // DiagDoc path: the original must be DiagDocDb, both deltas DiagDocDbDelta, and the
            // DiagDoc delta must share the original's major and minor version with a strictly
            // higher build. For example, original 4.12 build 30 with delta 4.12 build 31 passes,
            // while build 30 or version 4.13 falls through to the ArgumentException. Only
            // deltaDiagDocDb's version is compared here, not deltaDb's.
            if (dbInfoOriginalDb.DatabaseType == DatabaseTypes.DiagDocDb && dbInfoDelteDb.DatabaseType == DatabaseTypes.DiagDocDbDelta &&
                                                        dbInfoDeltaDiagDocDb != null && dbInfoDeltaDiagDocDb.DatabaseType == DatabaseTypes.DiagDocDbDelta &&
                                                        dbInfoDeltaDiagDocDb.MajorVersion == dbInfoOriginalDb.MajorVersion && dbInfoDeltaDiagDocDb.MinorVersion == dbInfoOriginalDb.MinorVersion &&
                                                        dbInfoDeltaDiagDocDb.BuildNumber > dbInfoOriginalDb.BuildNumber)
            {
                // Whole-table replacements come first. The deletes driven by DELTA_INFO must then
                // run before UpdateTableEntries, so that a CHANGED row's old version is gone
                // before its new version is inserted.
                ReplaceTables(originalDb, deltaDiagDocDb);

                DeleteTableEntries(originalDb, deltaDiagDocDb);

                 // Row data is read from deltaDb, but which rows are copied, and by which key
                 // column, comes from DELTA_INFO in deltaDiagDocDb.
                 UpdateTableEntries(originalDb, deltaDb, deltaDiagDocDb);

                // Runs after the row-by-row update, so XEP_RULES ends up holding the delta's rows
                // for every ID the delta contains, whatever the previous step inserted.
                PostprocessingXepRules(originalDb, deltaDiagDocDb);

                // Special Rules for replacement database
                RebuildRgEcuFaultDocIdsTabel(originalDb);
                // Refreshes SQLite's query-planner statistics after the bulk deletes and inserts.
                // A failure here is only logged.
                Analyze(originalDb);
                watch.Stop();
                LogFinishedUpdateExecution(originalDb, watch.Elapsed);
                // Free up memory again.
                GC.Collect();
            }
            else if (dbInfoOriginalDb.DatabaseType == DatabaseTypes.StreamDataPrimitive && dbInfoDelteDb.DatabaseType == DatabaseTypes.StreamDataPrimitiveDelta &&
                                                       dbInfoOriginalDb.Language == dbInfoDelteDb.Language &&
                                                       dbInfoDelteDb.MajorVersion == dbInfoOriginalDb.MajorVersion && dbInfoDelteDb.MinorVersion == dbInfoOriginalDb.MinorVersion &&
                                                       dbInfoDelteDb.BuildNumber > dbInfoOriginalDb.BuildNumber)
            {
                // DELTA_INFO-driven deletes come first; DeleteTableEntries returns early if this
                // delta has no DELTA_INFO table. UpdateStreamDataPrimitive then deletes every ID
                // found in the delta table, inserts all delta rows and replaces the version table.
                DeleteTableEntries(originalDb, deltaDb);
                UpdateStreamDataPrimitive(originalDb, deltaDb);
                Analyze(originalDb);
                watch.Stop();
                LogFinishedUpdateExecution(originalDb, watch.Elapsed);
                // Free up memory again.
                GC.Collect();
            }
            else if (dbInfoOriginalDb.DatabaseType == DatabaseTypes.XmlValuePrimitive && dbInfoDelteDb.DatabaseType == DatabaseTypes.XmlValuePrimitiveDelta &&
                                                                              dbInfoOriginalDb.Language == dbInfoDelteDb.Language &&
                                                                              dbInfoDelteDb.MajorVersion == dbInfoOriginalDb.MajorVersion && dbInfoDelteDb.MinorVersion == dbInfoOriginalDb.MinorVersion &&
                                                                              dbInfoDelteDb.BuildNumber > dbInfoOriginalDb.BuildNumber)
            {

                // Lower-case on purpose. IsFTSEnabledOnDatabase appends "_stat" and compares the
                // result with sqlite_master names exactly as given.
                var tableName = "xmlvalueprimitive";

                // A table named xmlvalueprimitive_stat is treated as the sign that
                // XMLVALUEPRIMITIVE is a full-text table. The two flags switch later lookups from
                // "=" to MATCH and deletes to batched MATCH deletes.
                var isFTSEnabledOnOriginal = IsFTSEnabledOnDatabase(originalDb, tableName);
                var isFTSEnabledOnDelta = IsFTSEnabledOnDatabase(deltaDb, tableName);

                TricLogger.Info(TricLogger.CurrentMethod(), $"FTS module enabled for {tableName} : {isFTSEnabledOnOriginal}");
                TricLogger.Info(TricLogger.CurrentMethod(), $"FTS module enabled for {tableName}Delta : {isFTSEnabledOnDelta}");

                // The flags are passed through so that, on an FTS original, deletes of
                // XMLVALUEPRIMITIVE IDs are collected and run in batches instead of one DELETE per
                // ID.
                DeleteTableEntries(originalDb, deltaDb, isFTSEnabledOnOriginal, isFTSEnabledOnDelta);
                UpdateXmlValuePrimitive(originalDb, deltaDb, isFTSEnabledOnOriginal , isFTSEnabledOnDelta);

                // When the original is not FTS, the separate fts table is dropped and rebuilt from
                // the updated data. When it is FTS, the table is its own index and is not rebuilt.
                if (!isFTSEnabledOnOriginal)
                {
                    RebuildFullTextSearchIndex(originalDb);
                }

                Analyze(originalDb);
                watch.Stop();
                LogFinishedUpdateExecution(originalDb, watch.Elapsed);
                // Free up memory again.
                GC.Collect();
            }
            else
            {
                // No update step has run on this path, so the files are left untouched. The
                // message lists type, language and version string of each file so the mismatch can
                // be read from the exception.
                var sb = new StringBuilder();
                sb.Append("Given databases can't be updated because given databases don't match to eachother.").AppendLine().AppendLine();

                sb.Append("Original Database").AppendLine();
                sb.Append("DatabaseType: ").Append(dbInfoOriginalDb.DatabaseType).AppendLine();
                sb.Append("Language: ").Append(dbInfoOriginalDb.Language).AppendLine();
                sb.Append("VersionString: ").Append(dbInfoOriginalDb.VersionString).AppendLine().AppendLine();
                sb.Append("Delta Database").AppendLine();
                sb.Append("DatabaseType: ").Append(dbInfoDelteDb.DatabaseType).AppendLine();
                sb.Append("Language: ").Append(dbInfoDelteDb.Language).AppendLine();
                sb.Append("VersionString: ").Append(dbInfoDelteDb.VersionString).AppendLine().AppendLine();

                if (dbInfoDeltaDiagDocDb != null)
                {
                    sb.Append("DiagDocDb Delta Database").AppendLine();
                    sb.Append("DatabaseType: ").Append(dbInfoDeltaDiagDocDb.DatabaseType).AppendLine();
                    sb.Append("Language: ").Append(dbInfoDeltaDiagDocDb.Language).AppendLine();
                    sb.Append("VersionString: ").Append(dbInfoDeltaDiagDocDb.VersionString).AppendLine().AppendLine();
                }

                GC.Collect();
                throw new ArgumentException(sb.ToString());
            }
        }

        /// <summary>
        /// Logs the end of a delta update
        /// </summary>
        /// <param name="updatedDb">The Updated database file</param>
        private static void LogFinishedUpdateExecution(Uri updatedDb, TimeSpan executionTimeSpan)
        {
            // The TimeSpan is appended in its default format, for example 00:01:23.4560000 for
            // about 83.5 seconds.
            var finishedDeltaProcessStringBuilder = new StringBuilder();
            finishedDeltaProcessStringBuilder.AppendLine().Append("*******************************************************************************").AppendLine();
            finishedDeltaProcessStringBuilder.Append("Finished Delta Update Process in ").Append(executionTimeSpan).Append(" on ").Append(updatedDb.LocalPath).AppendLine();
            finishedDeltaProcessStringBuilder.Append("*******************************************************************************").AppendLine();
            TricLogger.Info("IsarDatabaseUpdate.UpdateDatabase()", finishedDeltaProcessStringBuilder.ToString());
        }

        /// <summary>
        /// Creates a SQLite connectionstring from a given Uri
        /// </summary>
        /// <param name="dbUri">Filename of the database you want to connect to.</param>
        /// <param name="readOnly">Connect in readonly mode</param>
        /// <returns>Connectionstring</returns>
        private static string BuildConnectionString(Uri dbUri, bool readOnly)
        {
            var sqliteConnStrBuilder = new SQLiteConnectionStringBuilder
            {
                DataSource = dbUri.LocalPath,
                ReadOnly = readOnly,
                // The update manages its own transactions; under Mono a WCF callback can leave an
                // ambient one on the thread, which must not swallow the update.
                Enlist = false
            };

            // Reads the file's database information each time a connection string is built. A
            // password is set only for files reported as encrypted, and unencrypted files get no
            // password key.
            var dbInfo = GetDatabaseInformation(dbUri);
            if (dbInfo.IsEncrypted)
            {
                sqliteConnStrBuilder.Password = Crypto.Decrypt("");
            }
            return sqliteConnStrBuilder.ConnectionString;
        }

        /// <summary>
        /// Runs ANALYZE on a given database
        /// </summary>
        /// <param name="dbUri"></param>
        private static void Analyze(Uri dbUri)
        {
            // Opens a writable connection because ANALYZE writes its statistics tables into the
            // file.
            TricLogger.Info("IstaDatabaseUpdateUtils.Analyze()", "Analyzing Database File {0}.", dbUri.LocalPath);
            var connectionString = BuildConnectionString(dbUri, false);
            try
            {
                using (var connection = new SQLiteConnection(connectionString))
                {

                    if (connection.State == ConnectionState.Closed)
                    {
                        connection.Open();
                    }


                    using (var cmd = new SQLiteCommand("ANALYZE", connection))
                    {
                        // A -1 result is only logged. Like any exception caught below, it does not
                        // stop the update, so UpdateDatabase still reports the update as finished.
                        if (cmd.ExecuteNonQuery() == -1)
                        {
                            TricLogger.Error("IstaDatabaseUpdateUtils.Analyze()", "Couldn't execute ANALYZE on database file.");
                        }
                        
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.Analyze()", e);
            }
        }


        /// <summary>
        /// Walks DELTA_INFO in the delta file and, inside one transaction on the original, deletes
        /// the original rows for CHANGED and DELETED entries. NEW entries only pass through the
        /// existence check, because inserting them is left to the update steps that follow. The two
        /// flags matter only for XMLVALUEPRIMITIVE: on an FTS original, its IDs are collected and
        /// deleted in batches after the reader finishes. Any exception is logged and rethrown, and
        /// the uncommitted transaction is rolled back when it is disposed.
        /// </summary>
        private static void DeleteTableEntries(Uri originalDatabase, Uri deltaDatabase, bool isFTSEnabledOnOriginal = false, bool isFTSEnabledOnDelta = false)
        {
            var originalDbInfo = GetDatabaseInformation(originalDatabase);
            var deltaDbInfo = GetDatabaseInformation(deltaDatabase);

            var originalDbConnectionString = BuildConnectionString(originalDatabase, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDatabase, true);
            // Both lists hold upper-cased names, so the lookups below compare upper-case with
            // upper-case.
            var origianlTableNames = GetTableNamesOfDatabase(originalDatabase);
            var deltaDbTableName = GetTableNamesOfDatabase(deltaDatabase);

            // delta_info nicht vorhanden?
            // dann ist es die Hybriddatenbank
            // damit abbruch
            if ((deltaDbInfo.DatabaseType == DatabaseTypes.StreamDataPrimitiveDelta)
                || (deltaDbInfo.DatabaseType == DatabaseTypes.XmlValuePrimitiveDelta))
            {
                if (!deltaDbTableName.Contains("DELTA_INFO", StringComparer.OrdinalIgnoreCase))
                    return;
            }


            // For these tables, a CHANGED or NEW entry whose row is missing from the delta is
            // skipped without a warning. Other tables log a warning for the same case.
            var tablesWithLessRelevantData = new List<string>() {
                "XEP_VEHICLEDATES", "XEP_CHARACTERISTICS", "XEP_REF_BRVSGBD", "XEP_CHARACTERISTICROOTS", "XEP_SALAPAS", "XEP_SGBDS", "XEP_INFOOBJECTS"
            };

            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }
                        // All deletes of this pass share one transaction, so either all of them
                        // are committed or none are.
                        using (var transaction = originalConn.BeginTransaction())
                        {
                            // To be able to delete the right entries 
                            // we need to sort the WSI_IDs ascending.
                            // B1x200WSIDs will be deleted before B1X99FixtureWSIDs
                            var selectDeltaCmdText = "SELECT WSI_ID, TABLE_NAME, COLUMN_NAME, STATE FROM DELTA_INFO WHERE STATE='CHANGED' OR STATE='DELETED' OR STATE = 'NEW' ORDER BY WSI_ID";
                            var xmlValuePrimitiveIdsDeleted = new List<decimal>();
                            using (var deltaSelectCmd = new SQLiteCommand(selectDeltaCmdText, deltaConn))
                            {
                                using (var deltaReader = deltaSelectCmd.ExecuteReader())
                                {
                                    while (deltaReader.Read())
                                    {
                                        // WSI_ID is read as decimal, and the same value is used
                                        // both in the existence check and in the DELETE text.
                                        var wsiIdToCheck = deltaReader.GetDecimal(0);
                                        var tableName = deltaReader.GetString(1);
                                        var columnName = deltaReader.GetString(2);
                                        var db_info_state = deltaReader.GetString(3);

                                        // Primitive table names in DELTA_INFO carry a language
                                        // suffix after an underscore. A name such as
                                        // XMLVALUEPRIMITIVE_X splits into XMLVALUEPRIMITIVE and X,
                                        // the bare table name is kept, and the entry is skipped
                                        // unless the suffix equals the original's Language
                                        // exactly, case included.
                                        if (tableName.StartsWith("STREAMDATAPRIMITIVE", StringComparison.OrdinalIgnoreCase) || tableName.StartsWith("XMLVALUEPRIMITIVE", StringComparison.OrdinalIgnoreCase))
                                        {
                                            //  Wenn sprache nicht gleich, überspringen.
                                            var tableNameSplitted = tableName.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                                            tableName = tableNameSplitted[0];
                                            if (!tableNameSplitted[1].Equals(originalDbInfo.Language))
                                            {
                                                continue;
                                            }

                                        }

                                        // Check if table exist's in original DB
                                        if (origianlTableNames.Contains(tableName.ToUpper()))
                                        {
                                            // ONLY check on CHANGED and NEW. Not deleted because there's nothing to select...
                                            if (db_info_state.Equals("CHANGED") || db_info_state.Equals("NEW"))
                                            {
                                                // Check if we have an entry for the current ID in the Delta Database table
                                                if (!DoesIdExisInDeltaDataTable(deltaDatabase, tableName, columnName, wsiIdToCheck, isFTSEnabledOnDelta))
                                                {
                                                    if (tablesWithLessRelevantData.Contains(tableName.ToUpper()))
                                                    {
                                                        // No rows to insert because NEW or no rows to delete not found. SKIPPING!
                                                        continue;
                                                    }

                                                    // A CHANGED entry that ends here keeps its old row
                                                    // in the original, because the continue skips the
                                                    // delete below as well.
                                                    TricLogger.Warning("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()",
                                                                       "Ignoring DELTA_INFO entry for WSI_ID: {0} TABLE_NAME: {1} COLUMN_NAME: {2} STATE: {3} because no coresponding entry found in Table {4}. Entry won't be deleted.",
                                                                       wsiIdToCheck, tableName, columnName, db_info_state, tableName);
                                                    // no entries found to delete. Abort.
                                                    continue;
                                                }
                                            }
                                            // NEW entries are not deleted, only checked. Because
                                            // CHANGED passes both blocks, it is the only state
                                            // that is both checked and deleted.
                                            if (db_info_state.Equals("CHANGED") || db_info_state.Equals("DELETED"))
                                            {
                                                // On an FTS original, the deletes are deferred and
                                                // done with MATCH after the reader is closed, in
                                                // batches of 1000 IDs.
                                                if (isFTSEnabledOnOriginal && tableName.StartsWith("XMLVALUEPRIMITIVE", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    xmlValuePrimitiveIdsDeleted.Add(wsiIdToCheck);
                                                    continue;
                                                }

                                                var deleteString = $"DELETE FROM {tableName} WHERE {columnName} = {wsiIdToCheck}";
                                                using (var cmdDelete = new SQLiteCommand(deleteString, originalConn))
                                                {
                                                    TricLogger.Info("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "Trying to delete entrie(s) for ID='{0}' COLUMN='{1}' from TABLE='{2}' STATE is: '{3}'...", wsiIdToCheck, columnName, tableName, db_info_state);
                                                    // Zero rows deleted is logged but not treated as an
                                                    // error, so an ID already gone from the original is
                                                    // harmless.
                                                    var rowDeletedCount = cmdDelete.ExecuteNonQuery();
                                                    if (rowDeletedCount > 0)
                                                    {
                                                        TricLogger.Info("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "{0} entries deleted.", rowDeletedCount);
                                                    }
                                                    else
                                                    {
                                                        TricLogger.Info("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "No entries found to delete.");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // Runs on the same connection before the outer commit. A count
                                // that differs from the number of IDs is only logged as a warning.
                                if (xmlValuePrimitiveIdsDeleted.Any())
                                {
                                    int numberOfRowsDeleted = DeleteEntriesFromXmlValuePrimitiveFTS(xmlValuePrimitiveIdsDeleted, originalConn);
                                    if (xmlValuePrimitiveIdsDeleted.Count != numberOfRowsDeleted)
                                    {
                                        TricLogger.Warning(TricLogger.CurrentMethod(), $"Tried to delete {xmlValuePrimitiveIdsDeleted.Count} entries but deleted {numberOfRowsDeleted} entries.");
                                    }
                                }

                                transaction.Commit();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes the given IDs from an FTS XMLVALUEPRIMITIVE in chunks of 1000, each chunk as one
        /// MATCH statement, and returns the total number of rows SQLite reports as deleted. For
        /// example, 2500 IDs run as chunks 0–999, 1000–1999 and 2000–2499; Skip(3000) is then empty
        /// and the loop stops. Exceptions are logged and rethrown.
        /// </summary>
        private static int DeleteEntriesFromXmlValuePrimitiveFTS(IList<decimal> ids, SQLiteConnection conOriginalDb)
        {
            var recordsPerCommand = 1000;
            var recordsProccessed = 0;
            
            var recordsDeleted = 0;
            
            try
            {
                using (var transaction = conOriginalDb.BeginTransaction())
                {
                    while (true)
                    {
                        // Skip and Take re-enumerate the list from the start for each chunk.
                        // recordsProccessed grows by the full chunk size, even for a short last
                        // chunk, since the next Skip then returns nothing anyway.
                        var recordSubset = ids.Skip(recordsProccessed).Take(recordsPerCommand);
                        if(!recordSubset.Any())
                        {
                            break;
                        }
                        var deleteStatement = ConstructQueryToDeleteEntriesFTS(recordSubset);
                        using (var cmdDelete = new SQLiteCommand(deleteStatement, conOriginalDb))
                        {
                            var rowDeletedCount = cmdDelete.ExecuteNonQuery();
                            recordsDeleted += rowDeletedCount;
                            if (rowDeletedCount > 0)
                            {
                                TricLogger.Info(TricLogger.CurrentMethod(), $"{rowDeletedCount} entries deleted.");
                            }
                            else
                            {
                                TricLogger.Info(TricLogger.CurrentMethod(), "No entries found to delete.");
                            }
                        }
                        // Logs the running position. In the 2500-ID example, the last chunk logs
                        // 2000 + 500 = 2500.
                        TricLogger.Info(TricLogger.CurrentMethod(), $"Processed {recordsProccessed + recordSubset.Count() }");
                        recordsProccessed += recordsPerCommand;
                    }
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException(TricLogger.CurrentMethod(),e);
                throw;
            }
            return recordsDeleted;

        }

        /// <summary>
        /// Builds one FTS MATCH expression that ORs column-qualified terms. IDs 5 and 7 give
        /// "DELETE FROM XMLVALUEPRIMITIVE WHERE XMLVALUEPRIMITIVE MATCH 'ID:5 OR ID:7'". The caller
        /// must pass at least one ID; DeleteEntriesFromXmlValuePrimitiveFTS only calls this after
        /// checking Any.
        /// </summary>
        private static string ConstructQueryToDeleteEntriesFTS(IEnumerable<decimal> ids)
        {
            var query = new StringBuilder();
            query.Append("DELETE FROM XMLVALUEPRIMITIVE WHERE XMLVALUEPRIMITIVE MATCH '");
            foreach (var id in ids)
            {
                query.Append($"ID:{id} OR ");
            }

            // Cuts the trailing " OR " (four characters) left by the last loop pass and closes the
            // quote.
            return query.ToString().Substring(0, query.Length - 4) + "'";
        }

        /// <summary>
        /// Postprocessing XepRules: replaces every XEP_RULES entry contained in the delta database.
        /// </summary>
        /// <param name="originalDiagDocDb"></param>
        /// <param name="deltaDiagDocDb"></param>
        private static void PostprocessingXepRules(Uri originalDiagDocDb, Uri deltaDiagDocDb)
        {
            TricLogger.Info("IstaDatabaseUpdateUtils.PostprocessingXepRules()", "Postprocessing Table XEP_RULES....");
            DeleteXepRulesEntries(originalDiagDocDb, deltaDiagDocDb);
            CopyTableEntries(originalDiagDocDb, deltaDiagDocDb, "XEP_RULES");
            TricLogger.Info("IstaDatabaseUpdateUtils.PostprocessingXepRules()", "Postprocessing Table XEP_RULES....finished");
        }

        /// <summary>
        /// Will delete every ID in the original XEP_RULES that also has an entry in the delta database.
        /// This allows the method <see cref="PostprocessingXepRules"/> to copy the full delta XEP_RULES into original DB
        /// </summary>
        /// <param name="originalDiagDocDb"> </param>
        /// <param name="deltaDiagDocDb"> </param>
        private static void DeleteXepRulesEntries(Uri originalDiagDocDb, Uri deltaDiagDocDb)
        {
            // Reads every ID from the delta's XEP_RULES and deletes the matching original rows,
            // all in one transaction on the original. Exceptions are logged and rethrown.
            var originalDbConnectionString = BuildConnectionString(originalDiagDocDb, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDiagDocDb, true);

            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                        using (var transaction = originalConn.BeginTransaction())
                        {
                            using (var selectDeltaCmd = new SQLiteCommand(string.Format("SELECT ID FROM {0}", "XEP_RULES"), deltaConn))
                            {
                                using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                {
                                    while (deltaReader.Read())
                                    {
                                        // The ID is written as a quoted text literal in the
                                        // statement rather than bound as a parameter.
                                        var deleteString = "DELETE FROM " + "XEP_RULES" + " WHERE ID='" + deltaReader.GetDecimal(0).ToString() + "'";
                                        using (var cmdDelete = new SQLiteCommand(deleteString, originalConn))
                                        {
                                            TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXepRulesEntries()",
                                                "Trying to delete entrie(s) for ID='{0}' from TABLE='{1}'...",
                                                deltaReader.GetDecimal(0), "XEP_RULES");
                                            var rowDeletedCount = cmdDelete.ExecuteNonQuery();
                                            if (rowDeletedCount > 0)
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXepRulesEntries()", "{0} entries deleted.", rowDeletedCount);
                                            }
                                            else
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXepRulesEntries()", "No entries found to delete.");
                                            }
                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.DeleteXepRulesEntries()", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes from the original every ID that appears in the delta's XMLVALUEPRIMITIVE,
        /// whether or not DELTA_INFO lists it, so the following insert never meets an older copy of
        /// a delta row. IDs already removed by DeleteTableEntries just log "No entries found". On
        /// an FTS original, the IDs are collected and deleted with batched MATCH statements after
        /// the reader loop.
        /// </summary>
        private static void DeleteXmlValuePrimitiveEntries(Uri originalXmlValuePrimitive, Uri deltaXmlValuePrimitive, bool isFTSEnabledOnOriginal)
        {
            var originalDbConnectionString = BuildConnectionString(originalXmlValuePrimitive, false);
            var deltaDbConnectionString = BuildConnectionString(deltaXmlValuePrimitive, true);
            try
            {
                var xmlValuePrimitiveIdsDeleted = new List<decimal>();

                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                        using (var transaction = originalConn.BeginTransaction())
                        {
                            using (var selectDeltaCmd = new SQLiteCommand("SELECT ID FROM XMLVALUEPRIMITIVE ORDER BY ID", deltaConn))
                            {
                                using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                {
                                    while (deltaReader.Read())
                                    {
                                        var currentId = deltaReader.GetDecimal(0);
                                        // Defers the delete for an FTS original, because its rows
                                        // are removed by MATCH in
                                        // DeleteEntriesFromXmlValuePrimitiveFTS.
                                        if (isFTSEnabledOnOriginal)
                                        {
                                            xmlValuePrimitiveIdsDeleted.Add(currentId);
                                            continue;
                                        }

                                        var deleteString = $"DELETE FROM XMLVALUEPRIMITIVE WHERE ID = {currentId}";
                                        
                                        using (var cmdDelete = new SQLiteCommand(deleteString, originalConn))
                                        {
                                            TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXmlValuePrimitiveEntries()",
                                                "Trying to delete entrie(s) for ID='{0}' from TABLE='{1}'...",
                                                currentId, "XML_VALUEPRIMITIVE");
                                            var rowDeletedCount = cmdDelete.ExecuteNonQuery();
                                            if (rowDeletedCount > 0)
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXmlValuePrimitiveEntries()", "{0} entries deleted.", rowDeletedCount);
                                            }
                                            else
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteXmlValuePrimitiveEntries()", "No entries found to delete.");
                                            }
                                        }
                                    }
                                }
                                // The batched delete runs on the same connection before the outer
                                // commit. Its returned count is not checked here.
                                if (xmlValuePrimitiveIdsDeleted.Any())
                                {
                                    DeleteEntriesFromXmlValuePrimitiveFTS(xmlValuePrimitiveIdsDeleted, originalConn);
                                }
                            }
                            transaction.Commit();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.DeleteXmlValuePrimitiveEntries()", e);
                throw;
            }
        }

        /// <summary>
        /// Deletes from the original every ID found in the delta's STREAMDATAPRIMITIVE, in one
        /// transaction, so that UpdateTableEntriesForTable can then insert all delta rows.
        /// Exceptions are logged and rethrown.
        /// </summary>
        private static void DeleteStreamDataPrimitiveEntries(Uri originalStreamDataPrimitive, Uri deltaStreamDataPrimitive)
        {
            var originalDbConnectionString = BuildConnectionString(originalStreamDataPrimitive, false);
            var deltaDbConnectionString = BuildConnectionString(deltaStreamDataPrimitive, true);
            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                        using (var transaction = originalConn.BeginTransaction())
                        {
                            using (var selectDeltaCmd = new SQLiteCommand("SELECT ID FROM STREAMDATAPRIMITIVE", deltaConn))
                            {
                                using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                {
                                    while (deltaReader.Read())
                                    {
                                        var deleteString = "DELETE FROM " + "STREAMDATAPRIMITIVE" + " WHERE ID='" + deltaReader.GetDecimal(0).ToString() + "'";
                                        using (var cmdDelete = new SQLiteCommand(deleteString, originalConn))
                                        {
                                            TricLogger.Info("IstaDatabaseUpdateUtils.DeleteStreamDataPrimitiveEntries()", "Trying to delete entrie(s) for ID='{0}' from TABLE='{1}'...",
                                                                                                deltaReader.GetDecimal(0), "STREAMDATAPRIMITIVE");
                                            var rowDeletedCount = cmdDelete.ExecuteNonQuery();
                                            if (rowDeletedCount > 0)
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteStreamDataPrimitiveEntries()", "{0} entries deleted.",
                                                                rowDeletedCount);
                                            }
                                            else
                                            {
                                                TricLogger.Info("IstaDatabaseUpdateUtils.DeleteStreamDataPrimitiveEntries()", "No entries found to delete.");
                                            }
                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.DeleteStreamDataPrimitiveEntries()", e);
                throw;
            }
        }

        /// <summary>
        /// Delete, insert and version-table replacement must run in this order. If either file is
        /// FTS, the batched path is used, because those tables are searched with MATCH. The
        /// non-short-circuit | is harmless here since both operands are plain bools.
        /// </summary>
        private static void UpdateXmlValuePrimitive(Uri originalDb, Uri deltaDb, bool isFTSEnabledOnOriginal, bool isFTSEnabledOnDelta)
        {
            DeleteXmlValuePrimitiveEntries(originalDb, deltaDb, isFTSEnabledOnOriginal);
            if (isFTSEnabledOnOriginal | isFTSEnabledOnDelta)
            {
                UpdateTableEntriesForXmlValuePrimitiveWithFTSEnabled(originalDb, deltaDb);
            }
            else
            {                    
                UpdateTableEntriesForTable(originalDb, deltaDb, "XMLVALUEPRIMITIVE");
            }
            // The version table is cleared and refilled from the delta, so the original reports
            // the delta's version afterwards.
            ReplaceTable(originalDb, deltaDb, "RG_VERSION_XMLVALUEPRIMITIVE");

        }

        private static void UpdateStreamDataPrimitive(Uri originalDb, Uri deltaDb)
        {
            DeleteStreamDataPrimitiveEntries(originalDb, deltaDb);
            // Inserts every delta row without filtering by DELTA_INFO. This relies on
            // DeleteStreamDataPrimitiveEntries having removed the same IDs first.
            UpdateTableEntriesForTable(originalDb, deltaDb, "STREAMDATAPRIMITIVE");
            ReplaceTable(originalDb, deltaDb, "RG_VERSION_STREAMDATAPRIMITIVE");
        }

        private static string BuildInsertStatement(IList<string> columnNames , string tableName)
        {
            var insertStatementSB = new StringBuilder();
            var valueStatementSB = new StringBuilder();
            insertStatementSB.Append("INSERT INTO ");
            insertStatementSB.Append(tableName);
            insertStatementSB.Append(" (");
            insertStatementSB.Append(string.Join(",", columnNames));
            insertStatementSB.Append(") VALUES (");
            valueStatementSB.Append("@").Append(columnNames[0].ToUpper(CultureInfo.InvariantCulture).Trim());
            for (var i = 1; i < columnNames.Count; i++)
            {
                valueStatementSB.Append(", @").Append(columnNames[i].ToUpper(CultureInfo.InvariantCulture).Trim());
            }
            insertStatementSB.Append(valueStatementSB);
            insertStatementSB.Append(")");
            return insertStatementSB.ToString();
        }

        private static string BuildBatchInsertStatement(IList<string> columnNames, string tableName, int batchSize)
        {
            var insertStatementSB = new StringBuilder();
            var valueStatementSB = new StringBuilder();
            insertStatementSB.Append("INSERT INTO ");
            insertStatementSB.Append(tableName);
            insertStatementSB.Append(" (");
            insertStatementSB.Append(string.Join(",", columnNames));
            insertStatementSB.Append(") VALUES (");
            for (var j = 0; j < batchSize; j++)
            {
                if (j > 0)
                {
                    valueStatementSB.Append(",(");
                }

                valueStatementSB.Append("@").Append(columnNames[0].ToUpper(CultureInfo.InvariantCulture).Trim()).Append(j);
                for (var i = 1; i < columnNames.Count; i++)
                {
                    valueStatementSB.Append(", @").Append(columnNames[i].ToUpper(CultureInfo.InvariantCulture).Trim()).Append(j);
                }

                valueStatementSB.Append(")");
            }
            insertStatementSB.Append(valueStatementSB);
            return insertStatementSB.ToString();
        }

        /// <summary>
        /// Selects the given columns and adds ORDER BY id when an id column exists in any casing,
        /// for example "SELECT ID,DATA FROM T ORDER BY id". Without one, row order is whatever
        /// SQLite returns.
        /// </summary>
        private static string BuildSelectStatement(IList<string> columnNames, string tableName)
        {
            var selectStatementSB = new StringBuilder();
            selectStatementSB.Append("SELECT ");
            selectStatementSB.Append(string.Join(",", columnNames));
            selectStatementSB.Append(" FROM ");
            selectStatementSB.Append(tableName);
            if (columnNames.Contains("id", StringComparer.InvariantCultureIgnoreCase))
            {
                selectStatementSB.Append(" ORDER BY id");
            }
            return selectStatementSB.ToString();
        }

        /// <summary>
        /// Copies every row of one delta table into the original with the original's column list,
        /// in one transaction. The delta must have each of those columns, or GetOrdinal throws and
        /// the whole insert is rolled back and rethrown. Parameters are created once, and only
        /// their values change per row.
        /// </summary>
        private static void UpdateTableEntriesForTable(Uri originalDb, Uri deltaDb, string tableName)
        {
            var numberOfInsertedRows = 0;
            var originalDbConnectionString = BuildConnectionString(originalDb, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDb, true);
            var columnNames = GetColumnNamesForSQLiteTable(originalDb, tableName).ToList();
            var insertStatement = BuildInsertStatement(columnNames, tableName);
            var selectStatement = BuildSelectStatement(columnNames, tableName);
            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                        using (var transaction = originalConn.BeginTransaction())
                        {
                            using (var selectDeltaCmd = new SQLiteCommand(selectStatement, deltaConn))
                            {
                                using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                {
                                    using (var insertDbCmd = new SQLiteCommand(insertStatement, originalConn))
                                    {
                                        foreach (var columnName in columnNames)
                                        {
                                            insertDbCmd.Parameters.Add(new SQLiteParameter("@" + columnName));
                                        }

                                        while (deltaReader.Read())
                                        {
                                            foreach (var columnName in columnNames)
                                            {
                                                insertDbCmd.Parameters["@" + columnName].Value =
                                                    deltaReader.GetValue(deltaReader.GetOrdinal(columnName));
                                            }

                                            // update finish insert and read next row
                                            if (insertDbCmd.ExecuteNonQuery() > 0)
                                            {
                                                // Counts only statements that report an inserted
                                                // row. The count appears in the log only.
                                                numberOfInsertedRows++;
                                            }
                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }
                    }
                }
                TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntriesForTable()", "{0} Rows added to Table {1}.", numberOfInsertedRows, tableName);
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.UpdateTableEntriesForTable", e);
                throw;
            }
        }

        /// <summary>
        /// Copies XMLVALUEPRIMITIVE rows when either file is FTS. IDs are read from the delta in
        /// order, and each row's DATA is fetched with a separate MATCH query. Rows are gathered
        /// into batches of up to 100 and each batch is inserted with one multi-row INSERT. Every
        /// batch commits in its own transaction, so a failure part way leaves the earlier batches
        /// in the original.
        /// </summary>
        private static void UpdateTableEntriesForXmlValuePrimitiveWithFTSEnabled(Uri originalDb, Uri deltaDb)
        {

            var tableName = "XMLVALUEPRIMITIVE";
            var numberOfInsertedRows = 0;
            var originalDbConnectionString = BuildConnectionString(originalDb, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDb, true);
            var columnNames = GetColumnNamesForSQLiteTable(originalDb, tableName).ToList();

            // Removes a column entry named PRIMARY, so no INSERT column or parameter is built for
            // it.
            columnNames?.Remove("PRIMARY");

            var batchSize = 100;

            // The main select lists only these four columns. Every other name left in columnNames,
            // apart from DATA, must be among them, or the GetOrdinal call below throws.
            var selectStatement = $"SELECT id, modified, deleted, compressed_data from {tableName} order by id";

            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }
                        using (var selectDeltaCmd = new SQLiteCommand(selectStatement, deltaConn))
                        {
                            using (var deltaReader = selectDeltaCmd.ExecuteReader())
                            {
                                SQLiteTransaction transaction = null;
                                var selectCompleted = false;
                                while (!selectCompleted)
                                {
                                    // Commits the previous batch, if any, and starts a new
                                    // transaction for the next one. On the first pass the
                                    // transaction is null and only a new one is begun.
                                    transaction = RestartTransaction(transaction, originalConn, true);
                                    var counter = 0;

                                    var existingParameters = new List<Tuple<string, object>>();

                                    for (counter = 0; counter < batchSize; counter++)
                                    {
                                        if (deltaReader.Read())
                                        {
                                            
                                            var id = deltaReader.GetValue(deltaReader.GetOrdinal("id"));
                                            
                                            object data = null;



                                            // DATA is not in the main select, so it is fetched per
                                            // row from the delta by ID.
                                            using (var cmd = new SQLiteCommand($"select data from xmlvalueprimitive where id match {id}", deltaConn))
                                            {
                                                using (var dataReader = cmd.ExecuteReader())
                                                {
                                                    if (!dataReader.Read())
                                                    {
                                                        TricLogger.Warning(TricLogger.CurrentMethod(), "No data found for id: " + id);
                                                        // When a row has no DATA, counter is decremented
                                                        // before the for loop increments it again, so the
                                                        // slot is reused. For example, at counter 5 it drops
                                                        // to 4 and the loop brings it back to 5; no
                                                        // parameters were added for the skipped row.
                                                        counter--;
                                                        continue;
                                                    }
                                                    data = dataReader.GetValue(0);
                                                }
                                            }


                                            // Parameter names get the batch slot as suffix, for
                                            // example @DATA3 for the fourth row, to match
                                            // BuildBatchInsertStatement.
                                            foreach (var columnName in columnNames)
                                            {
                                                if (columnName.Equals("DATA", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    existingParameters.Add(new Tuple<string, object>("@" + columnName + counter, data));
                                                }
                                                else
                                                {
                                                    existingParameters.Add(new Tuple<string, object>("@" + columnName + counter, deltaReader.GetValue(deltaReader.GetOrdinal(columnName))));
                                                }
                                               
                                            }


                                        }
                                        else
                                        {
                                            selectCompleted = true;
                                            break;
                                        }
                                    }
                                    // The last batch may be partial: 250 rows run as batches of
                                    // 100, 100 and 50. If the reader ends exactly on a batch
                                    // boundary, counter is 0 and no INSERT is built, so that
                                    // transaction commits empty.
                                    if (counter > 0)
                                    {
                                        
                                        var batchInsertStatement = BuildBatchInsertStatement(columnNames, tableName, counter);
                                        using (var cmdInsert=new SQLiteCommand(batchInsertStatement, originalConn))
                                        {
                                            existingParameters.ForEach(tuple =>
                                            {
                                                cmdInsert.Parameters.AddWithValue(tuple.Item1,tuple.Item2);
                                            });

                                            var rowsInserted = cmdInsert.ExecuteNonQuery();
                            

                                            if (rowsInserted > 0)
                                            {
                                                numberOfInsertedRows += rowsInserted;
                                                TricLogger.Info(TricLogger.CurrentMethod(),
                                                    $"{numberOfInsertedRows} rows inserted");
                                            }
                                        }
                                       
                                    }
                                    // Asks SQLite to free memory held by each connection between
                                    // batches.
                                    originalConn.ReleaseMemory();
                                    deltaConn.ReleaseMemory();
                                }
                                // Commits the final batch; restart false means no new transaction
                                // is opened and null is returned.
                                RestartTransaction(transaction,originalConn, false);
                                TricLogger.Info(TricLogger.CurrentMethod(),
                                    $"A total of {numberOfInsertedRows} rows inserted");
                            }

                        }
                    }
                }

                TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntriesForTable()", "{0} Rows added to Table {1}.", numberOfInsertedRows, tableName);
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.UpdateTableEntriesForTable", e);
                throw;
            }
        }

        /// <summary>
        /// Commits and disposes the given transaction if there is one, then begins a new one on the
        /// connection only when restart is true, otherwise returns null.
        /// </summary>
        private static SQLiteTransaction RestartTransaction(SQLiteTransaction transaction, SQLiteConnection connection, bool restart)
        {
            if (transaction != null)
            {
                TricLogger.Info(TricLogger.CurrentMethod(), $"Committing transaction");
                transaction.Commit();
                transaction.Dispose();
            }

            if(restart)
            {
                
                return connection.BeginTransaction();
            }
            return null;
        }

   

        /// <summary>
        /// Updates every table of the original, except those replaced wholesale, DELTA_INFO,
        /// sqlite* tables and RG_* tables, by inserting rows from deltaDb whose key appears in
        /// deltaDiagDocDb's DELTA_INFO for that table. Each table has its own connections and
        /// transaction, so when a later table fails, earlier tables stay committed and the
        /// exception is rethrown.
        /// </summary>
        private static void UpdateTableEntries(Uri originalDb, Uri deltaDb, Uri deltaDiagDocDb)
        {
            var tablesToIgnore = new HashSet<string>() { "DELTA_INFO" };

            var originalDbConnectionString = BuildConnectionString(originalDb, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDb, true);

            var allOriginalDatabaseTableNames = GetTableNamesOfDatabase(originalDb);
            foreach (var tableName in allOriginalDatabaseTableNames)
            {
                // Check if table needs to be replaced anyway
                if (!TablesToReplaceCompletely.Contains(tableName)
                        // Check if we have to ignore the current table
                        && !tablesToIgnore.Contains(tableName)
                        // Exclude SQLite Tables
                        && !tableName.StartsWith("sqlite", StringComparison.OrdinalIgnoreCase)
                        // Exclude Tables with prefix.. some needed and some are not needed.
                        && !tableName.StartsWith("RG_", StringComparison.OrdinalIgnoreCase))
                {
                    // DELTA_INFO is queried with TABLE_NAME = the upper-cased name, so entries
                    // must use that exact spelling. An empty ColumnName means no entry matched,
                    // and the table is skipped.
                    var deltaTableEntriesToUpdate = GetDeltaInfoIdsForTable(tableName, deltaDiagDocDb);
                    if (string.IsNullOrEmpty(deltaTableEntriesToUpdate.ColumnName))
                    {
                        TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "Skipping Table {0} because nothing to update.", tableName);
                        continue;
                    }
                    TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "Updating Table Entries in Database {0} in Table {1}...", originalDb.LocalPath, tableName);
                    // Holds a readable copy of the last statement, used only in log messages.
                    var sqlStatement = string.Empty;
                    // yes .. i know.. constructing dynamic through namenanmes is not a good idea..
                    // but has to work for both kind's of databases (diagdoc and textdb) without creating tons of methods with the same stuff.
                    var columnNames = GetColumnNamesForSQLiteTable(originalDb, tableName);

                    var insertStatement = BuildInsertStatement(columnNames, tableName);
                    var selectStatement = BuildSelectStatement(columnNames, tableName);

                    var countRowsInserted = 0m;
                    try
                    {
                        using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                        {
                            using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                            {
                                if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                                if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                                using (var transaction = originalConn.BeginTransaction())
                                {
                                    using (var selectDeltaCmd = new SQLiteCommand(selectStatement, deltaConn))
                                    {
                                        using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                        {
                                            using (var insertDbCmd = new SQLiteCommand(insertStatement, originalConn))
                                            {
                                                foreach (var columnName in columnNames)
                                                {
                                                    insertDbCmd.Parameters.Add(new SQLiteParameter("@" + columnName));
                                                }

                                                while (deltaReader.Read())
                                                {
                                                    // Delta rows whose key is not in the DELTA_INFO set
                                                    // are skipped with a warning, so only listed rows
                                                    // are copied.
                                                    if (!deltaTableEntriesToUpdate.WsiIds.Contains(
                                                            deltaReader.GetDecimal(deltaReader.GetOrdinal(deltaTableEntriesToUpdate.ColumnName))))
                                                    {
                                                        // Wenn table == xep_rules dann can ignored werden, da alles unten per "force" immer rüberge
                                                        // copied wird.
                                                        TricLogger.Warning("IstaDatabaseUpdateUtils.UpdateTableEntries()",
                                                        "Skipping to copy entry for ID {0} in Table '{1}' because no entry in DELTA_INFO found!",
                                                            deltaReader.GetDecimal(deltaReader.GetOrdinal(deltaTableEntriesToUpdate.ColumnName)),
                                                            tableName);
                                                        continue;
                                                    }

                                                    foreach (var columnName in columnNames)
                                                    {
                                                        insertDbCmd.Parameters["@" + columnName].Value =
                                                            deltaReader.GetValue(deltaReader.GetOrdinal(columnName));
                                                    }

                                                    // Builds the logged text by replacing each
                                                    // placeholder with the row's value. The command that
                                                    // runs still uses the bound parameters.
                                                    sqlStatement = insertDbCmd.CommandText;
                                                    foreach (var columnName in columnNames)
                                                    {
                                                        sqlStatement = sqlStatement.Replace("@" + columnName, deltaReader.GetValue(deltaReader.GetOrdinal(columnName)).ToString());
                                                    }

                                                    // update finish insert and read next row
                                                    if (insertDbCmd.ExecuteNonQuery() > 0)
                                                    {
                                                        // The prefix increment already raises the value by
                                                        // one, and the assignment stores that same value.
                                                        countRowsInserted = ++countRowsInserted;
                                                    }
                                                    else
                                                    {
                                                        TricLogger.Error("IstaDatabaseUpdateUtils.UpdateTableEntries()",
                                                            "Unable to insert row into table {0} for statment {1}", tableName, sqlStatement);
                                                    }

                                                }
                                            }
                                        }
                                    }
                                    transaction.Commit();
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The last statement text is logged with the exception before rethrowing,
                        // and the uncommitted transaction for this table is rolled back on
                        // dispose.
                        TricLogger.Error("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "Error while executing statement {0} {1}",
                            sqlStatement, e);
                        throw;
                    }
                    TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "{0} Rows inserted into Table {1}.", countRowsInserted, tableName);
                }
                else
                {
                    TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "Skipping Table {0}", tableName);
                }
            }
        }

        /// <summary>
        /// Clear and copy run on separate connections, so if the copy fails, the table stays empty.
        /// </summary>
        private static void ReplaceTable(Uri originalDb, Uri deltaDb, string tableName)
        {
            ClearTable(originalDb, tableName);
            CopyTableEntries(originalDb, deltaDb, tableName);
        }

        /// <summary>
        /// Drops and recreates the fts table as an FTS5 table with id and data, and fills it with
        /// lower-cased data from xmlvalueprimitive, all in one transaction. The FTS5 module is
        /// loaded from SQLite.Interop.dll through its sqlite3_fts5_init entry point. The file must
        /// already contain an fts table, since DROP TABLE without IF EXISTS fails otherwise. Any -1
        /// result is turned into an exception, and every exception is logged and rethrown.
        /// </summary>
        private static void RebuildFullTextSearchIndex(Uri originalXmlValuePrimitive)
        {
            TricLogger.Info("IstaDatabaseUpdateUtils.RebuildFullTextSearchIndex()", "Rebuilding Fulltext Search Index for {0}.", originalXmlValuePrimitive.LocalPath);
            var originalDbConnectionString = BuildConnectionString(originalXmlValuePrimitive, false);
            try
            {
                using (var conOriginalDb = new SQLiteConnection(originalDbConnectionString))
                {
                    if (conOriginalDb.State != ConnectionState.Open) { conOriginalDb.Open(); }
                    conOriginalDb.EnableExtensions(true);
                    conOriginalDb.LoadExtension("SQLite.Interop.dll", "sqlite3_fts5_init");
                    using (var transaction = conOriginalDb.BeginTransaction())
                    {
                        using (var cmdCreateFirstFtsTable = new SQLiteCommand(@"DROP TABLE fts", conOriginalDb))
                        {

                            if (cmdCreateFirstFtsTable.ExecuteNonQuery() == -1)
                            {
                                TricLogger.Error("IstaDatabaseUpdateUtils.RebuildFullTextSearchIndex()", "An Error occurred while trying to delete the old FTS table {0}!",
                                    originalXmlValuePrimitive.LocalPath);
                                throw new Exception();
                            }
                        }
                        using (var cmdCreateSecondFts = new SQLiteCommand(@"CREATE VIRTUAL TABLE fts USING fts5(id, data)", conOriginalDb))
                        {
                            if (cmdCreateSecondFts.ExecuteNonQuery() == -1)
                            {
                                TricLogger.Error("IstaDatabaseUpdateUtils.RebuildFullTextSearchIndex()", "An Error occurred while creating the necessary tables for the full text search index for {0}!",
                                    originalXmlValuePrimitive.LocalPath);
                                throw new Exception();
                            }
                        }
                        // LOWER here is the SQLiteLower function registered in the static
                        // constructor. Rows whose data starts with <TextItem are left out of the
                        // index; SQLite's LIKE ignores ASCII case by default.
                        using (var cmdInsertFTS = new SQLiteCommand(@"INSERT INTO FTS (id, data) SELECT id, LOWER(data) from xmlvalueprimitive where data not like '<TextItem%'", conOriginalDb))
                        {
                            if (cmdInsertFTS.ExecuteNonQuery() == -1)
                            {
                                TricLogger.Error("IstaDatabaseUpdateUtils.RebuildFullTextSearchIndex()", "An Error occurred while filling the full text search tables with data for {0}!",
                                    originalXmlValuePrimitive.LocalPath);
                                throw new Exception();
                            }
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.RebuildFullTextSearchIndex()", e);
                throw;
            }
        }

        /// <summary>
        /// Inserts every row of a delta table into the original, using only columns both files
        /// share, in one transaction. No rows are filtered or deleted here, so callers clear or
        /// delete first. Exceptions are logged together with the last statement text and rethrown.
        /// </summary>
        private static void CopyTableEntries(Uri originalDb, Uri deltaDb, string tableName)
        {
            var originalDbConnectionString = BuildConnectionString(originalDb, false);
            var deltaDbConnectionString = BuildConnectionString(deltaDb, true);

            TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "Updating Table Entries in Database {0} in Table {1}...", originalDb.LocalPath, tableName);
            var sqlStatement = string.Empty;
            // yes .. i know.. constructing dynamic through namenanmes is not a good idea..
            // but has to work for both kind's of databases (diagdoc and textdb) without creating tons of methods with the same stuff.
            var columnNames = GetCommonColumnNamesForSQLiteTables(originalDb, deltaDb, tableName);
            // No shared columns usually means the table is missing from the delta, and the method
            // returns after a warning. With original columns ID, NAME, EXTRA and delta columns ID,
            // NAME, only ID and NAME are copied, and EXTRA gets its column default.
            if (columnNames.Count == 0)
            {
                TricLogger.Warning("IstaDatabaseUpdateUtils.CopyTableEntries()", "Updating Table " + tableName + " Entries in Database " + originalDb.LocalPath + " failed - no matching columns found in delta database - table missing?");
                return;
            }

            var insertStatement = BuildInsertStatement(columnNames, tableName);
            var selectStatement = BuildSelectStatement(columnNames, tableName);

            var countRowsInserted = 0m;
            try
            {
                using (var deltaConn = new SQLiteConnection(deltaDbConnectionString))
                {
                    using (var originalConn = new SQLiteConnection(originalDbConnectionString))
                    {
                        if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }
                        if (originalConn.State != ConnectionState.Open) { originalConn.Open(); }

                        using (var transaction = originalConn.BeginTransaction())
                        {
                            using (var selectDeltaCmd = new SQLiteCommand(selectStatement, deltaConn))
                            {
                                using (var deltaReader = selectDeltaCmd.ExecuteReader())
                                {
                                    using (var insertDbCmd = new SQLiteCommand(insertStatement, originalConn))
                                    {
                                        foreach (var columnName in columnNames)
                                        {
                                            insertDbCmd.Parameters.Add(new SQLiteParameter("@" + columnName));
                                        }

                                        while (deltaReader.Read())
                                        {
                                            foreach (var columnName in columnNames)
                                            {

                                                insertDbCmd.Parameters["@" + columnName].Value =
                                                    deltaReader.GetValue(deltaReader.GetOrdinal(columnName));
                                            }

                                            // Readable statement text for the error log only; the
                                            // insert itself uses bound parameters.
                                            sqlStatement = insertDbCmd.CommandText;
                                            foreach (var columnName in columnNames)
                                            {
                                                sqlStatement = sqlStatement.Replace("@" + columnName, deltaReader.GetValue(deltaReader.GetOrdinal(columnName)).ToString());
                                            }

                                            if (insertDbCmd.ExecuteNonQuery() > 0)
                                            {
                                                countRowsInserted = ++countRowsInserted;
                                            }
                                            else
                                            {
                                                TricLogger.Error("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "Unable to insert row into table {0} for statement {1}", tableName, sqlStatement);
                                            }

                                        }
                                    }
                                }
                            }
                            transaction.Commit();
                        }

                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.Error("IstaDatabaseUpdateUtils.DeleteEntriesFromTable()", "Error while executing statement {0} {1}",
                    sqlStatement, e);
                throw;
            }

            TricLogger.Info("IstaDatabaseUpdateUtils.UpdateTableEntries()", "{0} Rows inserted into Table {1}.", countRowsInserted, tableName);
        }

        /// <summary>
        /// Returns a distinct list of WSI_IDs for a specific table in the delta_info table. Specified by the table name.
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="deltaDiagDocDbUri"></param>
        /// <returns>A <see cref="WsiIdGroup"/> type</returns>
        private static WsiIdGroup GetDeltaInfoIdsForTable(string tableName, Uri deltaDiagDocDbUri)
        {
            var returnStruct = new WsiIdGroup();
            var ids = new HashSet<decimal>();
            var columnName = string.Empty;
            var connectionString = BuildConnectionString(deltaDiagDocDbUri, true);

            try
            {
                using (var deltaConn = new SQLiteConnection(connectionString))
                {
                    if (deltaConn.State != ConnectionState.Open) { deltaConn.Open(); }

                    using (var selectDeltaCmd =
                        new SQLiteCommand("SELECT WSI_ID, COLUMN_NAME FROM DELTA_INFO WHERE TABLE_NAME = @tableName", deltaConn))
                    {
                        selectDeltaCmd.Parameters.AddWithValue("@tableName", tableName);
                        using (var deltaReader = selectDeltaCmd.ExecuteReader())
                        {
                            while (deltaReader.Read())
                            {
                                // Each row overwrites the column name, so the last row's
                                // COLUMN_NAME wins. All entries of one table are expected to use
                                // the same key column.
                                columnName = deltaReader.GetString(1);
                                ids.Add(deltaReader.GetDecimal(0));
                            }
                        }
                        returnStruct.ColumnName = columnName;
                        returnStruct.WsiIds = ids;
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.GetDeltaInfoIds()", e);
                throw;
            }

            return returnStruct;
        }

        /// <summary>
        /// Deletes every row of one table. No explicit transaction is used, so the statement
        /// commits on its own. A -1 result only logs a warning.
        /// </summary>
        private static void ClearTable(Uri dbFileUri, string tableName)
        {
            var connectionString = BuildConnectionString(dbFileUri, false);

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    if (conn.State != ConnectionState.Open) { conn.Open(); }

                    var deleteString = "DELETE FROM " + tableName;
                    using (var cmdDelete = new SQLiteCommand(deleteString, conn))
                    {
                        TricLogger.Info("IstaDatabaseUpdateUtils.ClearTable()", "Deleting all data from Table {0}...", tableName);
                        if (cmdDelete.ExecuteNonQuery() == -1)
                        {
                            TricLogger.Warning("IstaDatabaseUpdateUtils.ClearTable()", "Failed to delete entries from table {0}. Maybe table already empty.", tableName);
                        }
                        TricLogger.Info("IstaDatabaseUpdateUtils.ClearTable()", "Deleted");
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.ClearTable()", e);
                throw;
            }

        }

        /// <summary>
        /// HashSet enumeration order is not defined, but each table is replaced on its own, so the
        /// order does not matter. A table absent from the delta ends up empty: ClearTable empties
        /// it, and CopyTableEntries finds no shared columns and returns.
        /// </summary>
        private static void ReplaceTables(Uri sourceDiagDocDb, Uri deltaDiagDocDb)
        {
            // Will copy entire Table from a to b
            foreach (var tblName in TablesToReplaceCompletely)
            {
                ReplaceTable(sourceDiagDocDb, deltaDiagDocDb, tblName);
            }
        }

        /// <summary>
        /// Reads the table's columns through the provider's "Columns" schema collection, filtered
        /// by table name, and upper-cases them with the invariant culture. CopyTableEntries treats
        /// an empty result as a missing table. Exceptions are logged and rethrown.
        /// </summary>
        private static IList<string> GetColumnNamesForSQLiteTable(Uri dbUri, string tableName)
        {
            IList<string> columnNames = new List<string>();
            var connectionString = BuildConnectionString(dbUri, true);
            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                        conn.Open();

                    foreach (DataRow row in conn.GetSchema("Columns", new[] { null, null, tableName }).Rows)

                    {
                        columnNames.Add(((string)row["column_name"]).ToUpper(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IsarDatabaseUpdateUtils.GetColumnNamesForSQLiteTable", e);
                throw;
            }

            return columnNames;
        }

        /// <summary>
        /// Returns all Columns from a specific table which exist in both given sqlite databases.
        /// </summary>
        /// <param name="dbUri">Uri of the database file.</param>
        /// <param name="secondDbUri">Uri of the other database file.</param>
        /// <param name="tableName">Name of the table where the columns should be compared</param>
        /// <returns>List of common columns</returns>
        private static IList<string> GetCommonColumnNamesForSQLiteTables(Uri dbUri, Uri secondDbUri, string tableName)
        {
            // LINQ Intersect keeps the first list's order and drops duplicates. Original ID, NAME,
            // EXTRA and delta NAME, ID give ID, NAME.
            var columnNames = GetColumnNamesForSQLiteTable(dbUri, tableName);
            var otherColumnNames = GetColumnNamesForSQLiteTable(secondDbUri, tableName);
            return columnNames.Intersect(otherColumnNames).ToList();
        }

        /// <summary>
        /// Lists every table in sqlite_master, upper-cased. The list includes SQLite's own sqlite_*
        /// tables, which UpdateTableEntries filters out by prefix.
        /// </summary>
        private static IList<string> GetTableNamesOfDatabase(Uri dbUri)
        {
            IList<string> tableNames = new List<string>();
            var connectionString = BuildConnectionString(dbUri, true);

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {

                    var sqlStatement = "Select name From sqlite_master where type='table'";

                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tableNames.Add(reader.GetString(0).ToUpper());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.GetTableNamesOfSQLiteDatabase()", e);
                throw;
            }

            return tableNames;
        }

        /// <summary>
        /// Opens its own read-only connection and reports whether the delta table has at least one
        /// row for the ID. On an FTS table, the lookup becomes, for example, "SELECT ID FROM
        /// XMLVALUEPRIMITIVE WHERE ID MATCH 42". Exceptions are logged and rethrown.
        /// </summary>
        private static bool DoesIdExisInDeltaDataTable(Uri deltaDiagDocDbUri, string tableName, string columnName, decimal idToCheck, bool isFTSEnabled)
        {
            var connectionString = BuildConnectionString(deltaDiagDocDbUri, true);

            try
            {
                using (var conn = new SQLiteConnection(connectionString))
                {
                    var FTSOperand = isFTSEnabled ? "MATCH" : "=";
                    var sqlStatement = $"SELECT {columnName} FROM {tableName} WHERE {columnName} {FTSOperand} {idToCheck}";
                    if (conn.State == ConnectionState.Closed) conn.Open();
                    using (var cmd = new SQLiteCommand(sqlStatement, conn))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.GetExistingIdsInDeltaDataTableColumn()", e);
                throw;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the table RG_ECUFAULT_DOCIDS from the fault code tables.
        /// </summary>
        /// <param name="originalDiagDocDb"></param>
        private static void RebuildRgEcuFaultDocIdsTabel(Uri originalDiagDocDb)
        {
            var connectionString = BuildConnectionString(originalDiagDocDb, false);

            try
            {
                TricLogger.Info("IstaDbToSqliteConverter.RebuildRgEcuFaultDocIdsTable()", "Rebuilding Table RG_ECUFAULT_DOCIDS...");

                using (var conn = new SQLiteConnection(connectionString))
                {
                    if (conn.State == ConnectionState.Closed)
                    {
                        conn.Open();
                    }

                    var faultTableNames = new[] { "XEP_FAULTCODES", "XEP_VIRTUALFAULTCODES", "XEP_COMBINEDFAULTS" };

                    using (var transaction = conn.BeginTransaction())
                    {
                        foreach (var ecufltName in faultTableNames)
                        {
                            // The fault table name is placed into the subquery with string.Format,
                            // so each pass inserts only references whose ID is in that table.
                            using (var cmdToExecute = new SQLiteCommand(string.Format(
                                @"INSERT INTO RG_ECUFAULT_DOCIDS (ECUFAULT_ID, INFOOBJECTID, CONTENT_DEDE, CONTENT_ENGB, CONTENT_ENUS, CONTENT_FR, CONTENT_TH, CONTENT_SV, CONTENT_IT, 
                                CONTENT_ES, CONTENT_ID, CONTENT_KO, CONTENT_EL, CONTENT_TR, CONTENT_ZHCN, CONTENT_RU, CONTENT_NL, CONTENT_PT, 
                                CONTENT_ZHTW, CONTENT_JA, CONTENT_CSCZ, CONTENT_PLPL)
                         SELECT XEP_REFINFOOBJECTS.ID ECUFAULTID, XEP_REFINFOOBJECTS.INFOOBJECTID, CONTENT_DEDE, CONTENT_ENGB, CONTENT_ENUS, CONTENT_FR, CONTENT_TH, CONTENT_SV, CONTENT_IT, 
                                CONTENT_ES, CONTENT_ID, CONTENT_KO, CONTENT_EL, CONTENT_TR, CONTENT_ZHCN, CONTENT_RU, CONTENT_NL, CONTENT_PT, 
                                CONTENT_ZHTW, CONTENT_JA, CONTENT_CSCZ, CONTENT_PLPL
                         FROM XEP_IOCONTENTS, XEP_REFCONTENTS, XEP_INFOOBJECTS, XEP_REFINFOOBJECTS
                                WHERE XEP_IOCONTENTS.CONTROLID = XEP_REFCONTENTS.CONTENTCONTROLID 
                                and XEP_REFCONTENTS.ID = XEP_INFOOBJECTS.CONTROLID 
                                and XEP_INFOOBJECTS.ID = XEP_REFINFOOBJECTS.INFOOBJECTID 
                                and XEP_REFINFOOBJECTS.ID IN (SELECT ID FROM {0}) ORDER BY ECUFAULTID", ecufltName), conn))
                            {
                                // Cast to decimal only for the log message; -1 is logged as an
                                // error without throwing.
                                var numberOfRowsInserted = (decimal)cmdToExecute.ExecuteNonQuery();
                                if (numberOfRowsInserted == -1)
                                {
                                    TricLogger.Error("IstaDatabaseUpdateUtils.RebuildRgEcuFaultDocIdsTabel", "Error while rebuilding table RG_ECUFAULT_DOCIDS.");
                                }
                                else
                                {
                                    TricLogger.Info("IstaDatabaseUpdateUtils.RebuildRgEcuFaultDocIdsTabel", "{0} rows in RG_ECUFAULT_DOCIDS inserted.", numberOfRowsInserted);
                                }
                            }
                        }
                        transaction.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException("IstaDatabaseUpdateUtils.RebuildRgEcuFaultDocIdsTabel", e);
                throw;
            }
        }

        /// <summary>
        /// Writes one multi-line log entry with the file path, creation time, version parts, type
        /// and accessibility of a database.
        /// </summary>
        private static void LogDbInfo(IDatabaseInformation dbInfo)
        {
            var log = new StringBuilder();
            log.AppendLine();
            log.AppendLine("******* " + dbInfo.FilePath + "*******");
            log.AppendLine("DatabaseCreationDateTime: " + dbInfo.DatabaseCreationDateTime);
            log.AppendLine("VersionString: " + dbInfo.VersionString);
            log.AppendLine("MajorVersion: " + dbInfo.MajorVersion);
            log.AppendLine("MinorVersion: " + dbInfo.MinorVersion);
            log.AppendLine("BuildNumber: " + dbInfo.BuildNumber);
            log.AppendLine("DatabaseType: " + dbInfo.DatabaseType);
            log.AppendLine("IsAccessible: " + dbInfo.IsAccessible);
            log.AppendLine("VersionString: " + dbInfo.VersionString);
            TricLogger.Info("IstaDatabaseUpdateUtils.LogDbInfo()", log.ToString());
        }

        /// <summary>
        /// Reports a table as full-text when a table named tableName + "_stat" exists in
        /// sqlite_master. Any exception is logged and reported as true, so a file that cannot be
        /// read is handled by the FTS code paths.
        /// </summary>
        private static bool IsFTSEnabledOnDatabase(Uri dbUri, string tableName)
        {
            var sqlStatement = "SELECT name FROM sqlite_master WHERE type='table' AND name=@name;";
            var connectionString = BuildConnectionString(dbUri, true);
            try
            {
                using (var connection = new SQLiteConnection(connectionString))
                {

                    if (connection.State == ConnectionState.Closed)
                    {
                        connection.Open();
                    }

                    using (var cmd = new SQLiteCommand(sqlStatement, connection))
                    {
                        cmd.Parameters.AddWithValue("@name", tableName + "_stat");
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return true;
                            }
                        }

                    }
                }
            }
            catch (Exception e)
            {
                TricLogger.ErrorException(TricLogger.CurrentMethod(),e);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pairs the key column name from DELTA_INFO with the set of IDs for one table. As a
        /// struct, a default instance has a null set, but GetDeltaInfoIdsForTable sets both
        /// properties whenever it returns.
        /// </summary>
        private struct WsiIdGroup
        {
            private string columnName;

            public string ColumnName
            {
                get { return columnName; }
                set { columnName = value; }
            }

            private HashSet<decimal> wsiIds;

            public HashSet<decimal> WsiIds
            {
                get { return wsiIds; }
                set { wsiIds = value; }
            }

        }


        /// <summary>
        /// Scalar SQL function named LOWER with one argument. The static constructor registers it,
        /// and it then replaces SQLite's ASCII-only LOWER for those connections.
        /// </summary>
        [SQLiteFunction(Name = "LOWER", Arguments = 1, FuncType = FunctionType.Scalar)]
        sealed class SQLiteLower : SQLiteFunction
        {
            readonly CultureInfo culture = CultureInfo.InvariantCulture;

            public override object Invoke(object[] args)
            {
                // Converts the argument to a string and lower-cases it with the invariant culture,
                // so non-ASCII letters are folded as well and the result does not depend on the
                // machine's culture.
                return args[0].ToString().ToLower(culture);
            }
        }
    }
}

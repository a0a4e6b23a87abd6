/*
 * Describes an SQLite database file: its kind, version string, language, creation time, whether it
 * could be read and whether it is encrypted. GetDatabaseInformation checks the URI, picks a reader
 * by file-name prefix and returns the filled object. The two primitive readers query their
 * RG_VERSION_* table read-only. The diag document reader first opens with a password and falls
 * back to an unencrypted open. The major, minor and build numbers are parsed from VersionString on
 * each access and never stored.
 */
namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.IstaDatabaseUtils
{
    using IXVIVAN.BelviVex.TricLogging;
    using System;
    using System.Data.SQLite;
    using System.Globalization;
    using System.IO;

    /// <summary>
    /// Provides the model for an DatabaseInformationObject-Object.
    /// This class is used to generate database information.
    /// </summary>
    public class DatabaseInformation : IDatabaseInformation
    {
        /// <summary>
        /// The date time
        /// </summary>
        private DateTime databaseCreationDateTime;

        /// <summary>
        /// The database type
        /// </summary>
        private DatabaseTypes databaseType;

        /// <summary>
        /// The file path
        /// </summary>
        private Uri filePath;

        /// <summary>
        /// The is accessible
        /// </summary>
        private bool isAccessible;

        /// <summary>
        /// The is encrypted
        /// </summary>
        private bool isEncrypted;

        /// <summary>
        /// The language
        /// </summary>
        private string language;

        /// <summary>
        /// The version string
        /// </summary>
        private string versionString;

        /// <summary>
        /// Gets or sets the type of the database.
        /// </summary>
        /// <value>
        /// The type of the database.
        /// </value>
        public DatabaseTypes DatabaseType
        {
            get { return databaseType; }
            set { databaseType = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is accessible.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is accessible; otherwise, <c>false</c>.
        /// </value>
        public bool IsAccessible
        {
            get { return isAccessible; }
            set { isAccessible = value; }
        }

        /// <summary>
        /// Gets or sets the database creation date time.
        /// </summary>
        /// <value>
        /// The database creation date time.
        /// </value>
        public DateTime DatabaseCreationDateTime
        {
            get { return databaseCreationDateTime; }
            set { databaseCreationDateTime = value; }
        }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string Language
        {
            get { return language; }
            set { language = value; }
        }

        /// <summary>
        /// Gets or sets the database version string.
        /// </summary>
        /// <value>
        /// The version string.
        /// </value>
        public string VersionString
        {
            get { return versionString; }
            set { versionString = value; }
        }

        /// <summary>
        /// Gets the database build number.
        /// </summary>
        public int BuildNumber
        {
            get
            {
                // This parses the third dot-separated part on each call: "4.12.3" gives 3, while
                // "4.12" or "4.12.x" logs an error and gives 0. VersionString must not be null
                // here; the readers in this class always set it.
                var parts = this.VersionString.Split('.');
                if (parts.Length > 2)
                {
                    int number;
                    if (int.TryParse(parts[2], out number))
                    {
                        return number;
                    }
                }
                TricLogger.Error("DatabaseInformationObject().BuildNumber", "Couldn't parse version information. Returning 0!");
                return 0;
            }
        }

        /// <summary>
        /// Gets the database minor version number.
        /// </summary>
        public int MinorVersion
        {
            get
            {
                // This takes the second part: "4.12.3" gives 12, while "4" logs an error and gives
                // 0.
                var parts = this.VersionString.Split('.');
                if (parts.Length > 1)
                {
                    int number;
                    if (int.TryParse(parts[1], out number))
                    {
                        return number;
                    }
                }
                TricLogger.Error("DatabaseInformationObject().MinorVersion", "Couldn't parse version information. Returning 0!");
                return 0;
            }
        }

        /// <summary>
        /// Gets the database major version number.
        /// </summary>
        public int MajorVersion
        {
            get
            {
                // Split always yields at least one part, so the fallback to 0 with its log entry
                // is reached only when the first part is not an integer, as in "v4.12".
                var parts = this.VersionString.Split('.');
                if (parts.Length > 0)
                {
                    int number;
                    if (int.TryParse(parts[0], out number))
                    {
                        return number;
                    }
                }
                TricLogger.Error("DatabaseInformationObject().MajorVersion", "Couldn't parse version information. Returning 0!");
                return 0;
            }
        }

        /// <summary>
        /// Gets or sets the file path.
        /// </summary>
        /// <value>
        /// The file path.
        /// </value>
        public Uri FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is encrypted.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is encrypted; otherwise, <c>false</c>.
        /// </value>
        public bool IsEncrypted
        {
            get { return isEncrypted; }
            set { isEncrypted = value; }
        }

        /// <summary>
        /// Expects an absolute URI to an existing file. A relative URI makes LocalPath throw
        /// InvalidOperationException, which is turned into ArgumentException. A missing file raises
        /// FileNotFoundException.
        /// </summary>
        public static IDatabaseInformation GetDatabaseInformation(Uri databaseFileUri)
        {
            string filePath;

            try
            {
                filePath = databaseFileUri.LocalPath;
            }
            catch (InvalidOperationException exception)
            {
                throw new ArgumentException("The given Uri {0} is invalid.", exception);
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(string.Format(CultureInfo.InvariantCulture, "The given file {0} does not exist.", filePath));
            }

            var fileName = Path.GetFileName(filePath);
            DatabaseInformation returnObject;

            // Only the file name decides the branch, matched case-insensitively by prefix.
            // "diagdocdb_delta.sqlite" goes to the diag document reader and
            // "StreamDataPrimitive_Delta.sqlite" to the stream reader. Any other name raises
            // ArgumentException.
            if (fileName.StartsWith("DIAGDOCDB", StringComparison.OrdinalIgnoreCase))
            {
                returnObject = GetDiagDocDbInformation(databaseFileUri);
            }
            else if (fileName.StartsWith("STREAMDATAPRIMITIVE", StringComparison.OrdinalIgnoreCase))
            {
                returnObject = GetStreamDataPrimitiveInformation(databaseFileUri);
            }
            else if (fileName.StartsWith("XMLVALUEPRIMITIVE", StringComparison.OrdinalIgnoreCase))
            {
                returnObject = GetXmlValuePrimitiveInformation(databaseFileUri);
            }
            else
            {
                GC.Collect();
                throw new ArgumentException("The given File {0} is not a valid database file.", filePath);
            }

            GC.Collect();
            return returnObject;
        }

        /// <summary>
        /// Gets the stream data primitive information.
        /// </summary>
        /// <param name="fileUri">The file URI.</param>
        /// <returns></returns>
        private static DatabaseInformation GetStreamDataPrimitiveInformation(Uri fileUri)
        {
            // These defaults remain when the table has no rows: empty version and language,
            // DateTime.MinValue and IsAccessible false. The path and type are still set below.
            var version = string.Empty;
            var language = string.Empty;
            var dateTime = DateTime.MinValue;

            var returnObject = new DatabaseInformation();

            returnObject.IsAccessible = false;
            try
            {
                const string CommandText = "SELECT VERSION, LANGUAGE, CREATIONDATE FROM RG_VERSION_STREAMDATAPRIMITIVE";
                // Opened read-only and without a password.
                using (var connection = new SQLiteConnection(BuildConnectionString(fileUri, true)))
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                    {
                        // A new connection starts closed, so Open always runs here.
                        connection.Open();
                    }

                    using (var command = new SQLiteCommand(CommandText, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row is read, and any further rows are ignored.
                        if (reader.HasRows)
                        {
                            reader.Read();
                            version = reader.GetString(0);
                            language = reader.GetString(1);
                            dateTime = reader.GetDateTime(2);
                            // IsAccessible is set only after all three columns are read. A failed
                            // date conversion therefore leaves it false, even though version may
                            // already hold the value read, which the catch then copies.
                            returnObject.IsAccessible = true;
                        }

                        reader.Close();
                    }

                    connection.Close();
                }

                returnObject.FilePath = fileUri;
                returnObject.VersionString = version;
                returnObject.DatabaseCreationDateTime = dateTime;
                returnObject.Language = language;
                returnObject.IsEncrypted = false;
                // The type depends on "DELTA" appearing anywhere in the upper-cased file name. For
                // example, "STREAMDATAPRIMITIVE_DELTA_DE.sqlite" gives StreamDataPrimitiveDelta.
                string filename = Path.GetFileName(fileUri.AbsolutePath).ToUpper();
                if(filename.Contains("DELTA"))
                {
                    returnObject.DatabaseType = DatabaseTypes.StreamDataPrimitiveDelta;
                }
                else
                {
                    returnObject.DatabaseType = DatabaseTypes.StreamDataPrimitive;
                }
                
            }
            catch (Exception exc)
            {
                TricLogger.ErrorException("DatabaseInformation.GetStreamDataPrimitiveInformation", exc);
                returnObject.IsAccessible = false;
                returnObject.FilePath = fileUri;
                returnObject.VersionString = version;
            }

            return returnObject;
        }

        /// <summary>
        /// Every reader here uses this method. readOnly maps to the SQLite ReadOnly flag. A
        /// password is added only when it has non-whitespace characters, so calls that leave out
        /// the argument connect without one.
        /// </summary>
        private static string BuildConnectionString(Uri dbUri, bool readOnly, string password = "")
        {
            var connectionString = new System.Data.SQLite.SQLiteConnectionStringBuilder
            {
                DataSource = dbUri.LocalPath,
                ReadOnly = readOnly,
                // The update manages its own transactions; under Mono a WCF callback can leave an
                // ambient one on the thread, which must not swallow the update.
                Enlist = false
            };
            if (!string.IsNullOrWhiteSpace(password))
            {
                connectionString.Password = password;
            }
            return connectionString.ConnectionString;
        }

        /// <summary>
        /// Gets the XML value primitive information.
        /// </summary>
        /// <param name="fileUri">The file URI.</param>
        /// <returns></returns>
        private static DatabaseInformation GetXmlValuePrimitiveInformation(Uri fileUri)
        {
            var version = string.Empty;
            var language = string.Empty;
            var dateTime = DateTime.MinValue;

            var returnObject = new DatabaseInformation();
            returnObject.IsAccessible = false;
            // Unlike in the stream reader, the connection string is built before the try, so an
            // error from BuildConnectionString reaches the caller instead of the catch.
            string connectionString = BuildConnectionString(fileUri, true);

            try
            {
                // The flow matches GetStreamDataPrimitiveInformation, but against the XML value
                // table and with the XmlValuePrimitive types.
                const string commandText = "SELECT VERSION, LANGUAGE, CREATIONDATE FROM RG_VERSION_XMLVALUEPRIMITIVE";
                using (var connection = new SQLiteConnection(connectionString))
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    using (var command = new SQLiteCommand(commandText, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            version = reader.GetString(0);
                            language = reader.GetString(1);
                            dateTime = reader.GetDateTime(2);
                            returnObject.IsAccessible = true;
                        }

                        reader.Close();
                    }

                    connection.Close();
                }

                returnObject.FilePath = fileUri;
                returnObject.VersionString = version;
                returnObject.DatabaseCreationDateTime = dateTime;
                returnObject.Language = language;
                returnObject.IsEncrypted = false;
                string filename = Path.GetFileName(fileUri.AbsolutePath).ToUpper();
                if (filename.Contains("DELTA"))
                {
                    returnObject.DatabaseType = DatabaseTypes.XmlValuePrimitiveDelta;
                }
                else
                {
                    returnObject.DatabaseType = DatabaseTypes.XmlValuePrimitive;
                }
                
            }
            catch (Exception exc)
            {
                TricLogger.ErrorException("DatabaseInformation.GetXmlValuePrimitiveInformation()", exc);
                returnObject.IsAccessible = false;
                returnObject.FilePath = fileUri;
                returnObject.VersionString = version;
            }

            return returnObject;
        }

        /// <summary>
        /// Gets the diag document database information.
        /// </summary>
        /// <param name="fileUri">The file URI.</param>
        /// <returns></returns>
        private static DatabaseInformation GetDiagDocDbInformation(Uri fileUri)
        {
            // No language column is read; Language is always "OTHER" for this kind of database.
            var version = string.Empty;
            var dateTime = DateTime.MinValue;

            var returnObject = new DatabaseInformation();

            returnObject.IsAccessible = false;
            try
            {
                const string commandText = "SELECT VERSION, CREATIONDATE FROM RG_VERSION";
                // The first attempt opens with the password returned by Crypto.Decrypt. If it
                // succeeds, the file is reported as encrypted.
                string connectionString = BuildConnectionString(fileUri, true, Crypto.Decrypt(""));
                using (var connection = new SQLiteConnection(connectionString))
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    using (var command = new SQLiteCommand(commandText, connection))
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();
                            version = reader.GetString(0);
                            dateTime = reader.GetDateTime(1);
                        }

                        // Unlike in the primitive readers, an empty RG_VERSION table still counts
                        // as accessible. Version then stays empty and the date stays at
                        // DateTime.MinValue.
                        returnObject.IsAccessible = true;
                        returnObject.IsEncrypted = true;
                        reader.Close();
                    }

                    connection.Close();
                    
                }
            }
            catch (SQLiteException exception)
            {
                ////If the file is not encrypted the SQLiteException with ErrorCode 26 is thrown
                if (exception.ResultCode == SQLiteErrorCode.NotADb)
                {
                    // A NotADb result is taken to mean the file is unencrypted, so it is reopened
                    // read-only without a password. Errors from this second attempt are not caught
                    // and reach the caller.
                    string connectionString = BuildConnectionString(fileUri, true);
                    using (var connection = new SQLiteConnection(connectionString))
                    {
                        ////we ensure that the connection is open
                        if (connection != null && connection.State != System.Data.ConnectionState.Open)
                        {
                            connection.Open();
                        }

                        using (var command = new SQLiteCommand("SELECT VERSION, CREATIONDATE FROM RG_VERSION", connection))
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                reader.Read();
                                version = reader.GetString(0);
                                dateTime = reader.GetDateTime(1);
                            }

                            returnObject.IsAccessible = true;
                            returnObject.IsEncrypted = false;
                            reader.Close();
                        }

                        connection.Close();
                    }
                }
                else
                {
                    ////We do not need to handle any other SQlite exception further
                    TricLogger.Error("DatabaseInformationGetDiagDocDbInformation()", "An exception occurred while trying to connect to the database! {0}", exception);
                }
            }

            // This is reached after the encrypted path, after the fallback, or after a logged
            // SQLite error; in the last case IsAccessible stays false. IsEncrypted is true only
            // after the first path succeeds. Exceptions other than SQLiteException are not caught
            // and leave the method.
            returnObject.FilePath = fileUri;
            returnObject.VersionString = version;
            returnObject.DatabaseCreationDateTime = dateTime;
            returnObject.Language = "OTHER";

            // The full path, upper-cased with the invariant culture, is tested against these names
            // in order. "/x/DiagDocDb_Delta.sqlite" lacks "DIAGDOCDB.SQLITE", so it fails the
            // first test and becomes DiagDocDbDelta. "/x/DIAGDOCDB_V2.SQLITE" matches none and
            // becomes Unknown.
            if (returnObject.FilePath.AbsolutePath.ToUpper(CultureInfo.InvariantCulture).Contains("DIAGDOCDB.SQLITE"))
            {
                returnObject.DatabaseType = DatabaseTypes.DiagDocDb;
            }
            else if (returnObject.FilePath.AbsolutePath.ToUpper(CultureInfo.InvariantCulture).Contains("DIAUPDATE.SQLITE"))
            {
                returnObject.DatabaseType = DatabaseTypes.DiaUpdate;
            }
            else if (returnObject.FilePath.AbsolutePath.ToUpper(CultureInfo.InvariantCulture).Contains("DIAGDOCDB_DELTA.SQLITE"))
            {
                returnObject.DatabaseType = DatabaseTypes.DiagDocDbDelta;
            }
            else
            {
                returnObject.DatabaseType = DatabaseTypes.Unknown;
            }

            return returnObject;
        }
    }
}

/*
 * Stores and reloads application objects and strings as files in one shared common-services
 * folder, and also lists, filters and deletes log and config files. Objects pass through
 * DataContractSerializer into UTF-8 XML. The encrypted variants run that text through Encryption
 * or PasswordEncryption and write it with WriteAllTextToFile, and the loaders read it back with
 * ReadAllTextFromFile, decrypt it and deserialize it. Named files resolve through GetFilePath
 * against InfrastructureHelper.CommonServicesFilePath, a static value shared by all instances that
 * the constructor and FindCommonServicesPath fill lazily, creating the folder on first use. The
 * core read and write helpers retry a plain IOException after a random pause, recursively, and
 * give up on the sixth attempt. Failures are logged through Logger, then either swallowed with a
 * default result or rethrown wrapped as CommonServiceException or DeviceConfigException, depending
 * on the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using Timeout = IXVIVAN.meltaNex.CommonServices.Helper.Timeout;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// Each instance holds only the random generator for retry pauses. The folder path lives in
    /// static InfrastructureHelper state, so every instance reads and writes the same folder.
    /// </summary>
    public class FileIO : IFileIO
    {
        /// <summary>
        /// Message text of every DeviceConfigException this class creates, so callers see one
        /// message for all write failures and must look at InnerException for the actual cause.
        /// </summary>
        private const string SaveTextToFileFailed = "SaveToFile failed";
        private const int MaxRetryCount = 4;
        /// <summary>
        /// Source of the pause lengths drawn in CreateRandomTimeout; it is created together with
        /// the FileIO object.
        /// </summary>
        private readonly Random _random = new Random();

        /// <summary>
        /// Resolving the path here means that constructing a FileIO creates the common-services
        /// folder when the static path is still empty and the folder is missing. A later instance
        /// finds the stored path and does not touch the disk.
        /// </summary>
        public FileIO()
        {
            InfrastructureHelper.CommonServicesFilePath = FindCommonServicesPath();
        }

        /// <summary>
        /// Accepts a file whose name without extension is exactly nine characters that int.TryParse
        /// reads as a number: "123456789.txt" passes, while "12345678.txt" (eight characters) and
        /// "12345678a.txt" fail. Nine digits always fit, since 999999999 is below Int32.MaxValue. A
        /// leading sign, as in "-12345678", also passes because TryParse accepts it. The folder
        /// part of the path plays no role.
        /// </summary>
        public static bool CheckISIDFileName(string file)
        {
            // Null or empty input is rejected before any Path call.
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            // Only the last extension is dropped, so "123456789.tar.gz" leaves "123456789.tar",
            // which fails the length and number test.
            string filename = Path.GetFileNameWithoutExtension(file);
            int fileNumber;
            return (filename == null || filename.Length == 9) && int.TryParse(filename, out fileNumber);
        }

        /// <summary>
        /// Empties the fixed admin-client config folder under the ISPI data path, keeping any file
        /// whose full path contains "Environments.xml". It returns true in every case, including a
        /// missing folder and a caught listing error, so failures show only in the log.
        /// </summary>
        public bool DeleteBaseFilePathDirectoryContent()
        {
            // The path is rebuilt from ConfigurationHelper.FindISPIDataPath plus the fixed
            // relative folder, the same way CreateCommonServicesFilePathDirectory builds it,
            // instead of being read from the cached static path.
            var directoryPath = Path.Combine(ConfigurationHelper.FindISPIDataPath(),(@"IXVIVAN\ISPI\config\MELTANEX\ISPI Admin Client"));
            var directoryExist = Timeout.DirectoryExists(directoryPath);
            // Timeout.DirectoryExists yields a bool?; comparing with != true treats both false and
            // null (no answer) as missing, so nothing is deleted when existence could not be
            // established.
            var isDirectoryMissing = directoryExist != true;
            if (isDirectoryMissing)
            {
                return true;
            }

            try
            {
                // The files are named directoryPath + "\" + name: where '\' is no separator (Linux) they lie beside the folder.
                string[] filesInPath = Directory.GetFiles(directoryPath).Concat(Directory.GetFiles(Path.GetDirectoryName(directoryPath)).Where(file => file.StartsWith(directoryPath + @"\", StringComparison.Ordinal))).ToArray();
                foreach (string file in filesInPath)
                {
                    // Contains matches anywhere in the full path, so a file such as
                    // "OldEnvironments.xml" is kept as well.
                    if (!file.Contains("Environments.xml"))
                    {
                        // DeleteFile logs and swallows its own access and IO errors, so one locked
                        // file does not stop the loop. The catch clauses below mostly serve the
                        // Directory.GetFiles calls.
                        DeleteFile(file);
                    }
                }
            }
            catch (IOException e)
            {
                // A listing failure ends the deletion early; the completion message below is still
                // logged and true is still returned.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(DeleteBaseFilePathDirectoryContent), e.ToString(), EventKind.Technical, LogLevel.Error, e);
            }
            catch (UnauthorizedAccessException ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(DeleteBaseFilePathDirectoryContent), ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
            }

            var logi = Logger.Instance();
            logi?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(DeleteBaseFilePathDirectoryContent), "Deleted files in: " + directoryPath, EventKind.Technical, LogLevel.Info);

            return true;
        }

        /// <summary>
        /// Deletes one file and logs it; null or empty names are ignored. Only
        /// UnauthorizedAccessException and IOException (including DirectoryNotFoundException) are
        /// caught, so other exception types from File.Delete reach the caller. File.Delete does not
        /// throw when the file is already gone.
        /// </summary>
        private static void DeleteFile(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            try
            {
                File.Delete(file);
                var logi = Logger.Instance();
                logi?.Log(ICSEventId.ICSNone, nameof(FileIO) + ".DeleteFile", "Deleting file: " + file, EventKind.Technical, LogLevel.Info);
            }
            catch (UnauthorizedAccessException ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + ".DeleteFile", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
            }
            catch (IOException ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + ".DeleteFile", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
            }
        }

        /// <summary>
        /// Resolves the shared folder lazily. While the static path is null or empty it calls
        /// CreateCommonServicesFilePathDirectory, which returns string.Empty on failure, so a
        /// failed attempt is repeated on the next call instead of being cached. Once a non-empty
        /// value is stored it is returned unchanged, without checking that the folder still exists.
        /// </summary>
        public string FindCommonServicesPath()
        {
            if (string.IsNullOrEmpty(InfrastructureHelper.CommonServicesFilePath))
            {
                InfrastructureHelper.CommonServicesFilePath = CreateCommonServicesFilePathDirectory();
            }

            return InfrastructureHelper.CommonServicesFilePath;
        }

        /// <exception cref="CommonServiceException"></exception>
        public ICollection<string> GetLogFilesInPaths(
            string[] applicationLogPaths,
            bool bOnlyLastLogFile,
            string searchPattern,
            LogFileType logFileType = LogFileType.Application,
            DateTime? startDate = null,
            DateTime? endDate = null)
        {
            // Collects, from each folder in applicationLogPaths, the files that match
            // searchPattern and, for the self-test types, that type's name or age filter. With
            // bOnlyLastLogFile each folder contributes at most its newest file by LastWriteTime
            // and the date range is ignored. Otherwise every matching file within
            // startDate..endDate is kept. A null array or empty pattern returns an empty list, and
            // null or missing folders are skipped without a log entry.
            List<string> returnList = new List<string>();
            if (applicationLogPaths == null || string.IsNullOrEmpty(searchPattern))
            {
                return returnList;
            }

            try
            {
                foreach (string applicationLogPath in applicationLogPaths)
                {
                    List<string> singlePathLogFiles = new List<string>();
                    // Per-folder floor for the newest-file search. A file replaces the current
                    // pick only if it was written strictly later, so a file at or before this
                    // fixed moment is never picked, and of two files with equal times the one
                    // listed first wins.
                    DateTime currentDateTime = new DateTime(2000, 1, 1);
                    if (!string.IsNullOrEmpty(applicationLogPath) && Directory.Exists(applicationLogPath))
                    {
                        foreach (string file in Directory.GetFiles(applicationLogPath, searchPattern))
                        {
                            // Only the three self-test types add a filter. Application and any
                            // other value let every pattern match through.
                            if (logFileType == LogFileType.ISIDSelfTest && !CheckISIDFileName(file))
                            {
                                continue;
                            }

                            if (logFileType == LogFileType.ISIDR1SelfTest && !CheckISIDR1FileName(file))
                            {
                                continue;
                            }

                            if (logFileType == LogFileType.IMIBSelfTest && !CheckIMIBFileName(file))
                            {
                                continue;
                            }

                            // Trace for one folder listing a (Monday), b (Wednesday), c (Tuesday):
                            // a beats the floor and becomes the list, b is newer so the list
                            // becomes [b], c is older and is skipped, which leaves [b].
                            if (bOnlyLastLogFile)
                            {
                                DateTime lastWriteTime = new FileInfo(file).LastWriteTime;
                                if (lastWriteTime <= currentDateTime)
                                {
                                    continue;
                                }

                                currentDateTime = lastWriteTime;
                                singlePathLogFiles.Clear();
                                singlePathLogFiles.Add(file);
                            }
                            else
                            {
                                // The date range is applied only in this all-files mode.
                                if (CheckFileDateRange(file, startDate, endDate))
                                {
                                    singlePathLogFiles.Add(file);
                                }
                            }
                        }
                    }

                    // Results follow the order of applicationLogPaths, and within each folder the
                    // order Directory.GetFiles returns, which is not guaranteed to be sorted.
                    returnList.AddRange(singlePathLogFiles);
                }
            }
            catch (ArgumentException argEx)
            {
                // Any of these errors aborts the whole call. Files already gathered from earlier
                // folders are discarded, and the caller receives a CommonServiceException carrying
                // the matching event id and the original exception.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(GetLogFilesInPaths), argEx.ToString(), EventKind.Technical, LogLevel.Error, argEx);
                throw new CommonServiceException(ICSEventId.ICS0123, argEx);
            }
            catch (IOException ioEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(GetLogFilesInPaths), ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
                throw new CommonServiceException(ICSEventId.ICS0117, ioEx);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(GetLogFilesInPaths), unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
                throw new CommonServiceException(ICSEventId.ICS0136, unautEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(GetLogFilesInPaths), secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
                throw new CommonServiceException(ICSEventId.ICS0131, secEx);
            }
            catch (NotSupportedException notSupportedEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0145, nameof(FileIO) + "." + nameof(GetLogFilesInPaths), notSupportedEx.ToString(), EventKind.Technical, LogLevel.Error, notSupportedEx);
                throw new CommonServiceException(ICSEventId.ICS0145, notSupportedEx);
            }

            return returnList;
        }

        /// <param name="fileToCheck"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        private static bool CheckFileDateRange(string fileToCheck, DateTime? startDate, DateTime? endDate)
        {
            // Keeps a file whose LastWriteTime falls on or between the days of startDate and
            // endDate. Both ends are inclusive and only the calendar day is compared, so a file
            // written late in the evening of the end day still passes. A missing start or end
            // leaves that side open, both missing accept every file, and an empty name returns
            // false.
            if (string.IsNullOrEmpty(fileToCheck))
            {
                return false;
            }

            // FileInfo does not require the file to exist. For a missing file LastWriteTime
            // returns a fixed early placeholder time, which fails any start bound.
            var fileInfo = new FileInfo(fileToCheck);
            var fileDate = fileInfo.LastWriteTime;

            // checkdate from
            if (!startDate.HasValue || (startDate.Value.Date <= fileDate.Date))
            {
                // CheckdateTo
                if (endDate != null)
                {
                    return (fileDate.Date <= endDate.Value.Date);
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     LoadFromEncryptedFile
        /// </summary>
        public T LoadFromEncryptedFile<T>(
            string fileBaseName,
            out bool success,
            bool useEncryptionFileExtension = false,
            bool retry = true)
        {
            // Reads the resolved .xml or .enc file, decrypts it with Encryption and deserializes
            // the XML into T. The out flag reflects whether the existence check produced an
            // answer, not whether loading worked: a missing file gives default with success true,
            // a null answer gives success false, and only the null-content and
            // CommonServiceException branches reset it to false. Callers therefore need to check
            // the returned value as well as success.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                // A caller refused by SecureAccessHelper gets success false and default before any
                // path is built or the disk is touched.
                success = false;
                return default;
            }
            // With fileBaseName "Settings" and the flag set, this is the common-services folder
            // plus "\Settings.enc"; without the flag it ends in "\Settings.xml".
            var filePath = GetFilePath(fileBaseName, useEncryptionFileExtension);
            Logger.Instance().Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>", "Loading from encrypted file:" + filePath, EventKind.Technical, LogLevel.Info);

            var fileExistsResult = Timeout.FileExists(filePath);
            // HasValue is true whenever Timeout.FileExists returned true or false, and false only
            // when it returned null.
            success = fileExistsResult.HasValue;
            var fileExists = fileExistsResult == true;
            if (fileExists)
            {
                try
                {
                    // Reverses SaveToEncryptedFile: the text is decrypted, encoded back to UTF-8
                    // bytes and read by a DataContractSerializer for T, so T must match the type
                    // that was saved. ReadAllTextFromFile retries blocked files itself and reports
                    // lasting failures as CommonServiceException, handled below.
                    var decryptText = Encryption.Decrypt(ReadAllTextFromFile(filePath));

                    using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(decryptText)))
                    {
                        var serializer = new DataContractSerializer(typeof(T));
                        var listEntries = (T)serializer.ReadObject(memoryStream);
                        return listEntries;
                    }
                }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    // A decryption failure is retried exactly once by calling this method again
                    // with retry false. If that second attempt fails as well, it deletes the file,
                    // so later loads find no file instead of failing again. The inner call's
                    // result and success value are what this call returns.
                    if (!retry)
                    {
                        Logger.Instance()
                            .Log(
                                ICSEventId.ICS0010,
                                nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                                "Deleting corrupt file: " + filePath,
                                EventKind.Technical,
                                LogLevel.Fatal,
                                cex);
                        DeleteFile(filePath);
                    }
                    else
                    {
                        Logger.Instance()
                            .Log(
                                ICSEventId.ICS0010,
                                nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                                "Error decrypting. Retry loading from file system.",
                                EventKind.Technical,
                                LogLevel.Warning,
                                cex);
                        return LoadFromEncryptedFile<T>(fileBaseName, out success, useEncryptionFileExtension, retry: false);
                    }
                }
                catch (SerializationException sex)
                {
                    // Content that decrypts but does not deserialize into T is deleted at once,
                    // without the extra attempt given to decryption errors. Success keeps the
                    // value from the existence check.
                    Logger.Instance()
                        .Log(
                            ICSEventId.ICS0144,
                            nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                            "Error deserializing. Deleting corrupt file: " + filePath,
                            EventKind.Technical,
                            LogLevel.Fatal,
                            sex);
                    DeleteFile(filePath);
                }
                catch (ArgumentNullException argNullEx)
                {
                    // Null content leaves the file on disk and reports success false.
                    Logger.Instance()
                        .Log(
                            ICSEventId.ICS0123,
                            nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                            "Error deserializing. Null file content: " + filePath,
                            EventKind.Technical,
                            LogLevel.Fatal,
                            argNullEx);
                    success = false;
                }
                catch (EncoderFallbackException encoderEx)
                {
                    // An encoding failure is treated like corrupt content: the file is deleted and
                    // success is left as set by the existence check.
                    Logger.Instance()
                        .Log(
                            ICSEventId.ICS0139,
                            nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                            $"Encoder fallback exception content: {encoderEx}",
                            EventKind.Technical,
                            LogLevel.Fatal,
                            encoderEx);
                    DeleteFile(filePath);
                }
                catch (CommonServiceException cex)
                {
                    // Read failures that ReadAllTextFromFile still reports after its own retries
                    // leave the file in place and report success false.
                    Logger.Instance()
                        .Log(
                            ICSEventId.ICS0133,
                            nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + "<T>",
                            cex.ToString(),
                            EventKind.Technical,
                            LogLevel.Fatal,
                            cex);
                    success = false;
                }
            }

            // Every path that does not return a value, including a missing file and every caught
            // error, ends here with a warning and default(T).
            Logger.Instance()
                .Log(
                    ICSEventId.ICSNone,
                    nameof(FileIO) + "." + nameof(LoadFromEncryptedFile) + " <T> ",
                    "LoadFromEncryptedFile FAILED: " + filePath,
                    EventKind.Technical,
                    LogLevel.Warning);

            return default;
        }

        /// <summary>
        ///     LoadFromPasswordEncryptedFile
        /// </summary>
        public T LoadFromPasswordEncryptedFile<T>(string password, string className, bool useEncryptionFileExtension, bool retry)
        {

            // Same flow as LoadFromEncryptedFile, but with PasswordEncryption and a
            // caller-supplied password, and without a success flag, so default(T) is the only
            // failure signal. A refused caller or a null or empty password returns default before
            // any path is built or anything is logged.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                return default;
            }

            if (string.IsNullOrEmpty(password))
            {
                return default;
            }

            var filePath = GetFilePath(className, useEncryptionFileExtension);

            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", "Loading password from encrypted file: " + filePath, EventKind.Technical, LogLevel.Info);

            var fileExists = Timeout.FileExists(filePath) == true;
            if (fileExists)
            {
                try
                {
                    var decryptText = PasswordEncryption.Decrypt(ReadAllTextFromFile(filePath), password);

                    using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(decryptText)))
                    {
                        var serializer = new DataContractSerializer(typeof(T));
                        var listEntries = (T)serializer.ReadObject(memoryStream);
                        return listEntries;
                    }
                }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    // With retry false, a second CryptographicException deletes the file. Any
                    // CryptographicException from PasswordEncryption is handled this way, whatever
                    // its cause.
                    if (!retry)
                    {
                        var loggerCrypto = Logger.Instance();
                        loggerCrypto?.Log(ICSEventId.ICS0010, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", "Deleting corrupt file: " + filePath, EventKind.Technical, LogLevel.Fatal, cex);

                        DeleteFile(filePath);
                    }
                    else
                    {
                        Logger loggerWar = Logger.Instance();
                        loggerWar?.Log(ICSEventId.ICS0010, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", "Error decrypting. Retry loading from file system.", EventKind.Technical, LogLevel.Warning, cex);
                        // The recursion is bounded: the inner call runs with retry false and
                        // cannot recurse again.
                        return LoadFromPasswordEncryptedFile<T>(password, className, useEncryptionFileExtension, retry: false);
                    }
                }
                catch (SerializationException sex)
                {
                    var loggerSer = Logger.Instance();
                    loggerSer?.Log(ICSEventId.ICS0144, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", "Error deserializing. Deleting corrupt file: " + filePath, EventKind.Technical, LogLevel.Fatal, sex);

                    DeleteFile(filePath);
                }
                catch (ArgumentNullException ane)
                {
                    // Null content and CommonServiceException read errors leave the file in place
                    // and fall through to the failure log.
                    var loggerIae = Logger.Instance();
                    loggerIae?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", "Error deserializing. Null file content: " + filePath, EventKind.Technical, LogLevel.Fatal, ane);
                }
                catch (EncoderFallbackException efe)
                {
                    var loggerEfe = Logger.Instance();
                    loggerEfe?.Log(ICSEventId.ICS0139, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", $"Encoder fallback exception content: {efe}", EventKind.Technical, LogLevel.Fatal, efe);
                    DeleteFile(filePath);
                }
                catch (CommonServiceException cse)
                {
                    var loggerCse = Logger.Instance();
                    loggerCse?.Log(ICSEventId.ICS0133, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + "<T>", cse.ToString(), EventKind.Technical, LogLevel.Fatal, cse);
                }
            }

            var loggerC = Logger.Instance();
            loggerC?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadFromPasswordEncryptedFile) + " <T> ", "Loading password from encrypted file FAILED: " + filePath, EventKind.Technical, LogLevel.Warning);
            return default;
        }

        /// <summary>
        ///     LoadFromFile
        /// </summary>
        public T LoadFromFile<T>(string className)
        {
            // Plain, unencrypted counterpart of the loaders. The file is always the .xml name and
            // is read by DeserializeFromDisk, which retries blocked files and wraps every failure
            // it catches in CommonServiceException. That exception is logged here and turned into
            // default(T). A missing file also gives default(T), the file is never deleted, and no
            // SecureAccessHelper check is made.
            var filePath = GetFilePath(className);
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadFromFile) + "<T>", "Loading from file: " + filePath, EventKind.Technical, LogLevel.Info);
            // A null from Timeout.FileExists counts as not existing.
            var fileExists = Timeout.FileExists(filePath) == true;
            if (fileExists)
            {
                try
                {
                    return DeserializeFromDisk<T>(className);
                }
                catch (CommonServiceException cex)
                {
                    var loggerException = Logger.Instance();
                    loggerException?.Log(ICSEventId.ICS0133, nameof(FileIO) + "." + nameof(LoadFromFile) + "<T>", cex.ToString(), EventKind.Technical, LogLevel.Error, cex);
                }
            }

            var loggerError = Logger.Instance();
            loggerError?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadFromFile) + "<T>", "Loading from file FAILED: " + filePath, EventKind.Technical, LogLevel.Warning);

            return default;
        }

        /// <summary>
        ///     LoadStringFromEncryptedFile
        /// </summary>
        public string LoadStringFromEncryptedFile(string className, bool useEncryptionFileExtension = false, bool retry = true)
        {
            // Returns the decrypted text of the file, with string.Empty standing for every
            // failure: refused caller, missing file, decryption failing twice, or a read error. A
            // stored empty string therefore looks the same as a failure. Unlike the object
            // loaders, this method never deletes the file.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                return string.Empty;
            }

            var filePath = GetFilePath(className, useEncryptionFileExtension);
            if (Timeout.FileExists(filePath) == true)
            {
                try
                {
                    // The info entry is written inside the try, after the existence check, so a
                    // missing file logs only the failure warning at the end.
                    Logger.Instance()?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(LoadStringFromEncryptedFile) + "<T>", "Loading string from encrypted file:" + filePath, EventKind.Technical, LogLevel.Info);
                    return Encryption.Decrypt(ReadAllTextFromFile(filePath));
                }
                catch (System.Security.Cryptography.CryptographicException ce)
                {
                    // The first decryption failure triggers a single re-read from disk.
                    if (retry)
                    {
                        Logger.Instance()
                            ?.Log(
                                ICSEventId.ICS0010,
                                nameof(FileIO) + "." + nameof(LoadStringFromEncryptedFile) + "<T>",
                                "Error decrypting. Retry loading from file system.",
                                EventKind.Technical,
                                LogLevel.Warning,
                                ce);

                        // The inner call runs with retry false, so a second failure goes to the
                        // error log below and returns string.Empty, with the file kept.
                        return LoadStringFromEncryptedFile(className, useEncryptionFileExtension, retry: false);
                    }


                    Logger.Instance()
                        ?.Log(
                            ICSEventId.ICS0010,
                            nameof(FileIO) + "." + nameof(LoadStringFromEncryptedFile) + "<T>",
                            "Loading string from encrypted file FAILED: " + filePath,
                            EventKind.Technical,
                            LogLevel.Error);

                    return string.Empty;
                }
                catch (CommonServiceException cex)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0133, nameof(FileIO) + "." + nameof(LoadStringFromEncryptedFile) + "<T>", cex.ToString(), EventKind.Technical, LogLevel.Error, cex);
                    return string.Empty;
                }
            }

            Logger.Instance()
                ?.Log(
                    ICSEventId.ICSNone,
                    nameof(FileIO) + "." + nameof(LoadStringFromEncryptedFile) + "<T>",
                    "Loading string from encrypted file FAILED:" + filePath,
                    EventKind.Technical,
                    LogLevel.Warning);

            return string.Empty;
        }

        /// <summary>
        ///     LoadFromMockFile
        /// </summary>
        public string LoadFromMockFile(string filename)
        {
            // Reads any path the caller gives, not one under the common-services folder, as UTF-8
            // text, with no decryption and no retries. Empty names, missing files and every caught
            // exception all give string.Empty, logged at Info level only.
            try
            {
                if (string.IsNullOrEmpty(filename))
                {
                    return string.Empty;
                }
                Logger.Instance()
                    ?.Log(
                        ICSEventId.ICSNone,
                        nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>",
                        "Loading from mock file: " + filename,
                        EventKind.Technical,
                        LogLevel.Info);

                // File.Exists returns false instead of throwing for invalid or inaccessible paths,
                // so such paths also end here.
                if (!File.Exists(filename))
                {
                    Logger.Instance()
                        ?.Log(
                            ICSEventId.ICSNone,
                            nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>",
                            "Mock file does not exist: " + filename,
                            EventKind.Technical,
                            LogLevel.Info);

                    return string.Empty;
                }

                StringBuilder contents = new StringBuilder();
                using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The file is decoded in 2048-byte blocks appended in order. GetString does
                    // not strip a byte-order mark, so one at the start of the file stays in the
                    // result as U+FEFF. The constructor flag affects only GetPreamble, which is
                    // not used.
                    byte[] segment = new byte[2048];
                    UTF8Encoding utf8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
                    int bytesRead;
                    while ((bytesRead = fileStream.Read(segment, 0, segment.Length)) > 0)
                    {
                        contents.Append(utf8Encoding.GetString(segment, 0, bytesRead));
                    }
                }

                return contents.ToString();
            }
            catch (Exception argEx) when (argEx is ArgumentException || argEx is ArgumentOutOfRangeException)
            {
                // Only the exception message is logged in these branches, not the exception
                // object.
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + argEx.Message, EventKind.Technical, LogLevel.Info);
            }
            catch (NotSupportedException notSupEx)
            {
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0145, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + notSupEx.Message, EventKind.Technical, LogLevel.Info);
            }
            catch (IOException ioEx)
            {
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + ioEx.Message, EventKind.Technical, LogLevel.Info);
            }
            catch (SecurityException secEx)
            {
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + secEx.Message, EventKind.Technical, LogLevel.Info);
            }
            catch (UnauthorizedAccessException uaEx)
            {
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0005, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + uaEx.Message, EventKind.Technical, LogLevel.Info);
            }
            catch (CommonServiceException cseEx)
            {
                Logger.Instance()
                    ?.Log(ICSEventId.ICS0133, nameof(FileIO) + "." + nameof(LoadFromMockFile) + "<T>", "Failed to read mock file: " + cseEx.Message, EventKind.Technical, LogLevel.Info);
            }

            return string.Empty;
        }

        /// <summary>
        ///     SaveToEncryptedFile
        /// </summary>
        /// <exception cref="DeviceConfigException"></exception>
        public void SaveToEncryptedFile<T>(T objectToSave, string className, bool useEncryptionFileExtension)
        {
            // Serializes objectToSave with DataContractSerializer, encrypts the XML text with
            // Encryption and writes it through WriteAllTextToFile to the .xml or .enc name,
            // replacing any existing file. A null object or an empty name is logged and no file is
            // written.
            if (objectToSave == null)
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", "Could not save to encrypted file. NULL object provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            if (string.IsNullOrEmpty(className))
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", "Could not save to encrypted file. No filename provided provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            try
            {
                string serializedString;
                // WriteObject on a plain stream writes UTF-8 XML, so UTF8.GetString of the buffer
                // gives exactly the text that LoadFromEncryptedFile later encodes back to bytes.
                using (MemoryStream stream = new MemoryStream())
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                    serializer.WriteObject(stream, objectToSave);
                    serializedString = Encoding.UTF8.GetString(stream.ToArray());
                }

                var filePath = GetFilePath(className, useEncryptionFileExtension: useEncryptionFileExtension);

                WriteAllTextToFile(filePath, Encryption.Encrypt(serializedString), nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>");
            }
            catch (DeviceConfigException cex)
            {
                // A DeviceConfigException from WriteAllTextToFile is logged again here and
                // rethrown, so write failures reach the caller. Contract, serialization and
                // decoding errors below are only logged, and the call returns normally with any
                // old file unchanged, since these errors occur before the write.
                var loggerConfig = Logger.Instance();
                loggerConfig?.Log(ICSEventId.ICS0137, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", cex.ToString(), EventKind.Technical, LogLevel.Error, cex);
                throw;
            }
            catch (InvalidDataContractException inEx)
            {
                var loggerInvalid = Logger.Instance();
                loggerInvalid?.Log(ICSEventId.ICS0135, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", inEx.ToString(), EventKind.Technical, LogLevel.Error, inEx);
            }
            catch (SerializationException serEx)
            {
                var loggerSer = Logger.Instance();
                loggerSer?.Log(ICSEventId.ICS0144, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", serEx.ToString(), EventKind.Technical, LogLevel.Error, serEx);
            }
            catch (DecoderFallbackException decEx)
            {
                var loggerDecoder = Logger.Instance();
                loggerDecoder?.Log(ICSEventId.ICS0143, nameof(FileIO) + "." + nameof(SaveToEncryptedFile) + "<T>", decEx.ToString(), EventKind.Technical, LogLevel.Error, decEx);
            }
        }

        /// <summary>
        ///     SaveToPasswordEncryptedFile
        /// </summary>
        /// <exception cref="DeviceConfigException"></exception>
        public void SaveToPasswordEncryptedFile<T>(string password, T objectToSave, string className, bool useEncryptionFileExtension)
        {
            // Password variant of SaveToEncryptedFile, producing files that
            // LoadFromPasswordEncryptedFile reads back with the same password. It returns silently
            // for a refused caller, and logs and returns for a null object, an empty name or an
            // empty password, checked in that order.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                return;
            }

            if (objectToSave == null)
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", "Could not save to encrypted file. NULL object provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            if (string.IsNullOrEmpty(className))
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", "Could not save to encrypted file. No filename provided provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", "Could not save to encrypted file. Null or empty password provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            try
            {
                string serializedString;
                using (MemoryStream stream = new MemoryStream())
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(T));
                    serializer.WriteObject(stream, objectToSave);
                    serializedString = Encoding.UTF8.GetString(stream.ToArray());
                }

                var filePath = GetFilePath(className, useEncryptionFileExtension: useEncryptionFileExtension);

                WriteAllTextToFile(filePath, PasswordEncryption.Encrypt(serializedString, password), nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>");
            }
            catch (DeviceConfigException cex)
            {
                var loggerConfig = Logger.Instance();
                loggerConfig?.Log(ICSEventId.ICS0137, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", cex.ToString(), EventKind.Technical, LogLevel.Error, cex);
                throw;
            }
            catch (InvalidDataContractException inEx)
            {
                var loggerInvalid = Logger.Instance();
                loggerInvalid?.Log(ICSEventId.ICS0135, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", inEx.ToString(), EventKind.Technical, LogLevel.Error, inEx);
            }
            catch (SerializationException serEx)
            {
                var loggerSer = Logger.Instance();
                loggerSer?.Log(ICSEventId.ICS0144, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", serEx.ToString(), EventKind.Technical, LogLevel.Error, serEx);
            }
            catch (DecoderFallbackException decEx)
            {
                var loggerDecoder = Logger.Instance();
                loggerDecoder?.Log(ICSEventId.ICS0143, nameof(FileIO) + "." + nameof(SaveToPasswordEncryptedFile) + "<T>", decEx.ToString(), EventKind.Technical, LogLevel.Error, decEx);
            }
        }

        /// <summary>
        ///     SaveStringToEncryptedFile
        /// </summary>
        /// <exception cref="CommonServiceException"></exception>
        public void SaveStringToEncryptedFile(string value, string className, bool useEncryptionFileExtension = false)
        {
            // Encrypts value with Encryption and writes it to the resolved file;
            // LoadStringFromEncryptedFile reads it back. Only DeviceConfigException is caught,
            // logged and rethrown. A CommonServiceException from WriteAllTextToFile, or any
            // exception Encryption throws, passes through this method without a log entry here.
            if (!SecureAccessHelper.IsCodeAccessPermitted(Assembly.GetCallingAssembly(), Assembly.GetExecutingAssembly()))
            {
                return;
            }

            if (string.IsNullOrEmpty(className))
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SaveStringToEncryptedFile), "Could not save to encrypted file. No filename provided provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            try
            {
                var filePath = GetFilePath(className, useEncryptionFileExtension);
                WriteAllTextToFile(filePath, Encryption.Encrypt(value), nameof(FileIO) + "." + nameof(SaveStringToEncryptedFile) + " ");
                var logger = Logger.Instance();
                // The info entry is written only after the write has succeeded.
                logger?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(SaveStringToEncryptedFile), "Saving string to encrypted file: " + filePath, EventKind.Technical, LogLevel.Info);
            }
            catch (DeviceConfigException dex)
            {
                var loggerConfig = Logger.Instance();
                loggerConfig?.Log(ICSEventId.ICS0137, nameof(FileIO) + "." + nameof(SaveStringToEncryptedFile) + "<T>", dex.ToString(), EventKind.Technical, LogLevel.Error, dex);
                throw;
            }
        }

        /// <param name="driveInfo"></param>
        public void SetSelectedDrive(DriveInfo driveInfo)
        {
            // Moves the ISPI data location to the given drive. It derives the matching data path
            // on that drive, creates the folder with a Users access rule, and stores the path in
            // the machine-wide ISPIDATA environment variable. Non-administrators return at once
            // with nothing changed.
            if (!IsUserHasWriteAccessOnISPIDataFolder())
            {
                return;
            }

            string fullDataPath = null;
            try
            {
                // With a null driveInfo, fullDataPath stays null, and SetEnvironmentVariable with
                // a null value removes the machine-level ISPIDATA variable.
                if (driveInfo != null)
                {
                    fullDataPath = GetISPIDataPathForDrive(driveInfo.Name);
                    CreateIspiDataFolder(fullDataPath);
                    Logger logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(SetSelectedDrive), "Creating ISPI Data folder: " + fullDataPath, EventKind.Technical, LogLevel.Info);
                }

                // The Machine target writes the machine-wide setting. This requires administrator
                // rights and affects processes started afterwards, not the environment block of
                // the running process.
                System.Environment.SetEnvironmentVariable("ISPIDATA", fullDataPath, EnvironmentVariableTarget.Machine);

                Logger.Instance()?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(SetSelectedDrive), "Setting environment variable ISPIDATA to " + fullDataPath, EventKind.Technical, LogLevel.Info);
                
                RefreshISPIDataPath();

            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is ArgumentException)
            {
                // Only argument and security errors are logged here; other exception types
                // propagate to the caller.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SetSelectedDrive), ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(SetSelectedDrive), secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
            }
        }

        /// <param name="file"></param>
        private static bool CheckISIDR1FileName(string file)
        {
            // Accepts only a file whose name, with its extension text removed, is "TestProtocol"
            // in any letter case: "testprotocol.log" passes and "TestProtocol2.log" fails. Replace
            // removes every occurrence of the extension text, so "TestProtocol.log.log" passes as
            // well.
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            var fileInfo = new FileInfo(file);
            return fileInfo.Name.Replace(fileInfo.Extension, string.Empty).Equals("TestProtocol", StringComparison.OrdinalIgnoreCase);
        }

        private static FileSystemAccessRule GetBuiltinUsersRule()
        {
            // Builds a full-control Allow rule for the local Users group, found by well-known SID
            // so the group's localized name does not matter. ContainerInherit | ObjectInherit with
            // InheritOnly passes the rule to subfolders and files created inside without applying
            // it to the folder itself. Translate throws IdentityNotMappedException when the SID
            // cannot be mapped. A null result makes CreateIspiDataFolder skip creating the folder.
            var identifier = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var account = identifier.Translate(typeof(NTAccount)) as NTAccount;

            if (account == null)
            {
                return null;
            }

            return new FileSystemAccessRule(account.ToString(), FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
        }


        /// <param name="file"></param>
        private static bool CheckIMIBFileName(string file)
        {
            // Looks only at dates: a file passes if it was created or last written within the past
            // seven days, measured in local time. A file created ten days ago but written three
            // days ago passes; one created and written eight days ago does not.
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }

            var fileInfo = new FileInfo(file);
            var creationTime = fileInfo.CreationTime;
            var lastWriteTime = fileInfo.LastWriteTime;
            var compareTime = DateTime.Now.AddDays(-7);

            return compareTime <= creationTime || compareTime <= lastWriteTime;
        }

        /// <summary>
        ///     Changes the date of file.
        /// </summary>
        public DateTime ChangeDateOfFile(string file, bool useEncryptionFileExtension = false)
        {
            // Returns the later of the resolved file's creation and last-write times, or a fixed
            // sentinel date when the file is missing or its times cannot be read. The writers here
            // set creation time to now for new files, and a copied file can carry a creation time
            // later than its last write; created at 10:00 and written at 09:00 gives 10:00.
            var filePath = GetFilePath(file, useEncryptionFileExtension);

            // File.Exists answers false instead of throwing, so most invalid paths take this early
            // sentinel return.
            if (!File.Exists(filePath))
            {
                return new DateTime(1990, 1, 1);
            }

            try
            {
                var fileInfo = new FileInfo(filePath);
                var creationTime = fileInfo.CreationTime;
                var lastWriteTime = fileInfo.LastWriteTime;

                return (creationTime > lastWriteTime) ? creationTime : lastWriteTime;
            }
            catch (ArgumentException argEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(ChangeDateOfFile), argEx.ToString(), EventKind.Technical, LogLevel.Error, argEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(ChangeDateOfFile), secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(ChangeDateOfFile), unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
            }
            catch (PathTooLongException ptlEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, nameof(FileIO) + "." + nameof(ChangeDateOfFile), ptlEx.ToString(), EventKind.Technical, LogLevel.Error, ptlEx);
            }
            catch (IOException ioEx)
            {
                // Reached only by IOExceptions other than PathTooLongException, which derives from
                // IOException and is handled by the clause above it.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(ChangeDateOfFile), ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
            }
            catch (NotSupportedException notSupportedEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0145, nameof(FileIO) + "." + nameof(ChangeDateOfFile), notSupportedEx.ToString(), EventKind.Technical, LogLevel.Error, notSupportedEx);
            }

            return new DateTime(1990, 1, 1);
        }

        /// <summary>
        /// Turns the file's folder into text without backslashes or colons, so "C:\Data\Logs\a.txt"
        /// gives "C/Data/Logs". Returns null for a null FileInfo or when DirectoryName is null, as
        /// it is for a root path.
        /// </summary>
        private static string MakeValidFolderName(FileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                return null;
            }

            string directory = fileInfo.DirectoryName;
            if (directory == null)
            {
                return null;
            }

            return directory.Replace("\\", "/").Replace(":", string.Empty);
        }

        /// <summary>
        /// Adds an Allow rule granting FullControl on the file to the World SID (Everyone) on top
        /// of the existing ACL, through the Windows ACL APIs of File. An IOException or any other
        /// SystemException is logged and swallowed, so callers continue as if the rule had been
        /// set.
        /// </summary>
        private static void SetFileSecurity(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(SetFileSecurity), "Invalid file path provided.", EventKind.Technical, LogLevel.Error);
            }

            try
            {
                // Get a FileSecurity object that represents the
                // current security settings.
                var fSecurity = File.GetAccessControl(filePath);

                // Update 
                fSecurity.AddAccessRule(
                    new FileSystemAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        FileSystemRights.FullControl,
                        AccessControlType.Allow));

                // Set the new access settings.
                File.SetAccessControl(filePath, fSecurity);
            }
            catch (IOException ioEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(SetFileSecurity), ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
            }
            catch (Exception ex) when (ex is SystemException || ex is SEHException)
            {
                // SystemException covers most runtime exceptions, including the argument and
                // access errors these ACL calls can raise, so none of them leave this method.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0001, nameof(FileIO) + "." + nameof(SetFileSecurity), ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
            }
        }

        private static string CreateCommonServicesFilePathDirectory()
        {
            // Builds the common-services folder path from ConfigurationHelper.FindISPIDataPath and
            // the fixed relative folder, and creates it when absent. After logging any of the
            // listed errors it returns string.Empty, which FindCommonServicesPath treats as not
            // yet resolved.
            try
            {
                var path = Path.Combine(ConfigurationHelper.FindISPIDataPath(), (@"IXVIVAN\ISPI\config\MELTANEX\ISPI Admin Client"));

                if (!Directory.Exists(path))
                {
                    // Directory.CreateDirectory also creates missing parent folders and does not
                    // fail if another process created the folder in the meantime.
                    Directory.CreateDirectory(path);
                    Logger.Instance().Log(ICSEventId.ICSNone, nameof(FileIO) + "." + nameof(CreateCommonServicesFilePathDirectory), "Common services directory has been created: " + path, EventKind.Technical, LogLevel.Info);
                }

                return path;
            }
            catch (ArgumentException e)
            {
                Logger.Instance().Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(CreateCommonServicesFilePathDirectory), e.ToString(),
                    EventKind.Technical, LogLevel.Error, e);
            }
            catch (IOException e)
            {
                Logger.Instance().Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(CreateCommonServicesFilePathDirectory), e.ToString(),
                    EventKind.Technical, LogLevel.Error, e);
            }
            catch (UnauthorizedAccessException e)
            {
                Logger.Instance().Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(CreateCommonServicesFilePathDirectory), e.ToString(),
                    EventKind.Technical, LogLevel.Error, e);
            }
            catch (NotSupportedException e)
            {
                Logger.Instance().Log(ICSEventId.ICS0145, nameof(FileIO) + "." + nameof(CreateCommonServicesFilePathDirectory), e.ToString(),
                    EventKind.Technical, LogLevel.Error, e);
            }

            return string.Empty;
        }

        /// <param name="fullDataPath"></param>
        private static void CreateIspiDataFolder(string fullDataPath)
        {
            // Creates the data folder for a new drive and applies the Users rule from
            // GetBuiltinUsersRule. An existing folder is left as it is, ACL included, and no
            // folder is created when no rule can be built. IO, identity-mapping and access errors
            // are logged and swallowed; any other exception is logged and rethrown wrapped in
            // CommonServiceException.
            if (string.IsNullOrEmpty(fullDataPath))
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(CreateIspiDataFolder), "Invalid drive common data path provided", EventKind.Technical, LogLevel.Error);
                return;
            }

            try
            {
                if (!Directory.Exists(fullDataPath))
                {
                    // The rule is built before the folder is created, so a SID that cannot be
                    // translated throws before anything exists on disk.
                    var accessRule = GetBuiltinUsersRule();
                    if (accessRule != null)
                    {
                        Directory.CreateDirectory(fullDataPath);

                        var info = new DirectoryInfo(fullDataPath);
                        var directorySecurity = info.GetAccessControl();
                        // SetAccessRule replaces explicit Allow rules for the same account with
                        // this one instead of adding it alongside them.
                        directorySecurity.SetAccessRule(accessRule);
                        info.SetAccessControl(directorySecurity);
                    }
                }
            }
            catch (IOException ioEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(CreateIspiDataFolder), ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
            }
            catch (IdentityNotMappedException idnEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0001, nameof(FileIO) + "." + nameof(CreateIspiDataFolder), idnEx.ToString(), EventKind.Technical, LogLevel.Error, idnEx);
            }
            catch (UnauthorizedAccessException unaEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(CreateIspiDataFolder), unaEx.ToString(), EventKind.Technical, LogLevel.Error, unaEx);
            }
            catch (Exception ex)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(CreateIspiDataFolder), ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0123, ex);
            }
        }


        /// <param name="className"></param>
        /// <param name="retryCount"></param>
        private T DeserializeFromDisk<T>(string className, int retryCount = 0)
        {
            // Reads the .xml file for className as T with DataContractSerializer. Every caught
            // exception is logged and rethrown as CommonServiceException with its event id, so
            // LoadFromFile needs to catch only that type; exception types not listed pass through
            // unchanged.
            try
            {
                // GetFilePath is called with only the name, so this always reads the .xml variant.
                // FileShare.Read lets other readers in but fails while another process holds the
                // file for writing.
                using (var fileStream = new FileStream(GetFilePath(className), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var reader = XmlDictionaryReader.CreateTextReader(fileStream, new XmlDictionaryReaderQuotas());
                    var serializer = new DataContractSerializer(typeof(T));

                    // verifyObjectName true requires the root element's name and namespace to
                    // match T's data contract; a file saved for another type raises
                    // SerializationException and is reported as ICS0144.
                    return (T)serializer.ReadObject(reader, verifyObjectName: true);
                }
            }
            catch (ArgumentNullException argEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, nameof(FileIO) + "." + nameof(DeserializeFromDisk), argEx.ToString(), EventKind.Technical, LogLevel.Error, argEx);
                throw new CommonServiceException(ICSEventId.ICS0123, argEx);
            }
            catch (FileNotFoundException notEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + "." + nameof(DeserializeFromDisk), notEx.ToString(), EventKind.Technical, LogLevel.Error, notEx);
                throw new CommonServiceException(ICSEventId.ICS0127, notEx);
            }
            catch (DirectoryNotFoundException dnEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + "." + nameof(DeserializeFromDisk), dnEx.ToString(), EventKind.Technical, LogLevel.Error, dnEx);
                throw new CommonServiceException(ICSEventId.ICS0127, dnEx);
            }
            catch (PathTooLongException ptEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, nameof(FileIO) + "." + nameof(DeserializeFromDisk), ptEx.ToString(), EventKind.Technical, LogLevel.Error, ptEx);
                throw new CommonServiceException(ICSEventId.ICS0128, ptEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(DeserializeFromDisk), secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
                throw new CommonServiceException(ICSEventId.ICS0131, secEx);
            }
            catch (SerializationException serEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0144, nameof(FileIO) + "." + nameof(DeserializeFromDisk), serEx.ToString(), EventKind.Technical, LogLevel.Error, serEx);
                throw new CommonServiceException(ICSEventId.ICS0144, serEx);
            }
            catch (IOException ioEx)
            {
                // Only a plain IOException, such as a file held by another process, reaches this
                // retry, because the more specific subclasses are caught above. Attempts carry
                // retryCount 0 to 5. The attempt with retryCount 5 is the sixth and throws instead
                // of sleeping, so the longest total wait is five pauses of at most 399 ms each,
                // just under two seconds.
                if (retryCount > 4)
                {
                    var logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(DeserializeFromDisk), ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
                    throw new CommonServiceException(ICSEventId.ICS0117, ioEx);
                }

                var pause = CreateRandomTimeout();
                var logInfo = Logger.Instance();
                logInfo?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(DeserializeFromDisk) + "<T>", string.Format("File {0}is blocked. Waiting {1}ms before trying again. Retry{2}", GetFilePath(className), pause, retryCount),
                    EventKind.Technical, LogLevel.Warning);
                Thread.Sleep(pause);
                // Each retry is a recursive call, so every attempt adds a stack frame, bounded by
                // the count check above.
                return DeserializeFromDisk<T>(className, retryCount + 1);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(DeserializeFromDisk), unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
                throw new CommonServiceException(ICSEventId.ICS0136, unautEx);
            }
        }

        /// <summary>
        /// Joins the cached folder, a backslash, and fileBaseName plus ".enc" or ".xml": with
        /// folder F and name "Users" this gives F\Users.xml, or F\Users.enc when
        /// useEncryptionFileExtension is true. A null or empty name gives just F\. When the folder
        /// could not be resolved, F is empty and the result starts with the backslash. Calling this
        /// may create the folder through FindCommonServicesPath.
        /// </summary>
        internal string GetFilePath(string fileBaseName, bool useEncryptionFileExtension = false)
        {
            return FindCommonServicesPath() + @"\" + (string.IsNullOrEmpty(fileBaseName) ? string.Empty : fileBaseName + (useEncryptionFileExtension ? ".enc" : ".xml"));
        }

        /// <summary>
        /// Moves the current ISPI data path onto another drive by swapping its root for
        /// driveletter. With data path "C:\ProgramData\Data", whose root is "C:\", and
        /// DriveInfo.Name "D:\", the result is "D:\ProgramData\Data". On a caught error it returns
        /// string.Empty, which CreateIspiDataFolder rejects with a log entry.
        /// </summary>
        private static string GetISPIDataPathForDrive(string driveletter)
        {
            try
            {
                string originalDir = ConfigurationHelper.FindISPIDataPath();
                string drivePathIndicator = Directory.GetDirectoryRoot(originalDir);

                Logger logger = Logger.Instance();
                logger?.Log(
                    ICSEventId.ICSNone,
                    nameof(FileIO) + "." + nameof(GetISPIDataPathForDrive),
                    "ISPI Data path for " + driveletter + " is " + originalDir.Replace(drivePathIndicator, driveletter),
                    EventKind.Technical,
                    LogLevel.Info);

                // string.Replace changes every occurrence of the root text, not only the leading
                // one.
                return originalDir.Replace(drivePathIndicator, driveletter);
            }
            catch (PlatformNotSupportedException plEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0145, nameof(FileIO) + "." + nameof(DeserializeFromDisk), plEx.ToString(), EventKind.Technical, LogLevel.Error, plEx);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(DeserializeFromDisk), unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
            }
            catch (PathTooLongException ptLengEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, nameof(FileIO) + "." + nameof(DeserializeFromDisk), ptLengEx.ToString(), EventKind.Technical, LogLevel.Error, ptLengEx);
            }

            return string.Empty;
        }

        /// <param name="file"></param>
        /// <param name="retryCount"></param>
        private string ReadAllTextFromFile(string file, int retryCount = 0)
        {
            // Reads a whole file as UTF-8 in 2048-byte blocks. Missing paths, disposal,
            // path-length, security, access, format and argument errors are logged and rethrown as
            // CommonServiceException with their event ids. A plain IOException is retried after a
            // random pause with the same counting as DeserializeFromDisk, and the sixth failure
            // also becomes CommonServiceException.
            try
            {
                StringBuilder contents = new StringBuilder();
                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    byte[] segment = new byte[2048];
                    UTF8Encoding utf8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
                    int bytesRead;
                    while ((bytesRead = fileStream.Read(segment, 0, segment.Length)) > 0)
                    {
                        contents.Append(utf8Encoding.GetString(segment, 0, bytesRead));
                    }
                }

                return contents.ToString();
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException || ex is FileNotFoundException)
            {
                // DirectoryNotFoundException and FileNotFoundException derive from IOException and
                // must be handled before the IOException clause; they are never retried.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + ".ReadAllText", ex.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw new CommonServiceException(ICSEventId.ICS0127, ex);
            }
            catch (ObjectDisposedException disposedEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0140, nameof(FileIO) + ".ReadAllText", disposedEx.ToString(), EventKind.Technical, LogLevel.Error, disposedEx);
                throw new CommonServiceException(ICSEventId.ICS0140, disposedEx);
            }
            catch (PathTooLongException ptllEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, nameof(FileIO) + ".ReadAllText", ptllEx.ToString(), EventKind.Technical, LogLevel.Error, ptllEx);
                throw new CommonServiceException(ICSEventId.ICS0128, ptllEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + ".ReadAllText", secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
                throw new CommonServiceException(ICSEventId.ICS0131, secEx);
            }
            catch (IOException ioEx)
            {
                // The attempt with retryCount 5 throws instead of waiting again; earlier attempts
                // sleep 100 to 399 ms and call this method again.
                if (retryCount > 4)
                {
                    var logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + ".ReadAllText", ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
                    throw new CommonServiceException(ICSEventId.ICS0117, ioEx);
                }

                var pause = CreateRandomTimeout();
                Logger.Instance()
                    .Log(
                        ICSEventId.ICS0117,
                        nameof(FileIO) + ".ReadAllText",
                        $"File {file} is blocked. Waiting {pause} ms before trying again. Retry {retryCount}",
                        EventKind.Technical,
                        LogLevel.Warning);

                Thread.Sleep(pause);
                return ReadAllTextFromFile(file, retryCount + 1);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + ".ReadAllText", unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
                throw new CommonServiceException(ICSEventId.ICS0136, unautEx);
            }
            catch (NotSupportedException notEx)
            {
                Logger.Instance()
                    .Log(
                        ICSEventId.ICS0145,
                        nameof(FileIO) + ".ReadAllText",
                        notEx.Message,
                        EventKind.Technical,
                        LogLevel.Error,
                        notEx);

                throw new CommonServiceException(ICSEventId.ICS0145, notEx);
            }
            catch (ArgumentException argEx)
            {
                Logger.Instance().Log(ICSEventId.ICS0123, nameof(FileIO) + ".ReadAllText", argEx.Message, EventKind.Technical, LogLevel.Error, argEx);
                throw new CommonServiceException(ICSEventId.ICS0123, argEx);
            }
        }

        private void RefreshISPIDataPath()
        {
            InfrastructureHelper.CommonServicesFilePath = FindCommonServicesPath();
        }

        /// <param name="objectToSerialize"></param>
        /// <param name="className"></param>
        private void SerializeOnceToDisk<T>(T objectToSerialize, string className)
        {
            // Writes objectToSerialize as plain DataContract XML to the .xml file for className.
            // It has no retry or exception handling of its own; SerializeToDisk wraps it. An
            // existing file is opened with Truncate, which keeps its ACL and creation time. A new
            // file is created and then gets the Everyone rule and a creation time of now.
            var logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, nameof(FileIO) + "." + "SerializeOnceToDisk<T>", "Serializing " + ObjectToStringHelper.ObjectToString(objectToSerialize) + " to " + GetFilePath(className), EventKind.Technical, LogLevel.Info);

            string filePath = GetFilePath(className);
            var fileMode = FileMode.Truncate;
            if (!File.Exists(filePath))
            {
                fileMode = FileMode.Create;
            }

            // FileShare.None keeps other processes out for the whole write. A competing handle
            // makes this constructor throw an IOException, which SerializeToDisk retries.
            using (FileStream fileStream = new FileStream(filePath, fileMode, FileAccess.Write, FileShare.None))
            {
                var serializer = new DataContractSerializer(typeof(T));
                serializer.WriteObject(fileStream, objectToSerialize);
                fileStream.Flush();
                // The stream is closed before SetFileSecurity and SetDirtyFileCreationDate run, so
                // these work on a file this code no longer holds open; Dispose at the end of the
                // using block then has nothing left to release.
                fileStream.Close();
                if (fileMode == FileMode.Create)
                {
                    SetFileSecurity(filePath);
                    SetDirtyFileCreationDate(filePath, DateTime.Now, nameof(FileIO) + "." + "SerializeOnceToDisk<T>");
                }
            }
        }


        /// <param name="objectToSerialize"></param>
        /// <param name="className"></param>
        /// <exception cref="DeviceConfigException"></exception>
        public void SerializeToDisk<T>(T objectToSerialize, string className, int retry = 0)
        {
            // Public entry for plain XML saves that LoadFromFile reads back. Missing-path,
            // path-length and security errors become CommonServiceException. Access, serialization
            // and invalid-contract errors become DeviceConfigException with the shared message. A
            // plain IOException is retried recursively with retry 1 to 5 after a random pause, and
            // the sixth failure becomes CommonServiceException.
            try
            {
                SerializeOnceToDisk(objectToSerialize, className);
            }
            catch (FileNotFoundException notEx)
            {
                // FileNotFoundException, for example when the file disappears between the
                // existence check and the Truncate open, is caught before the IOException clause
                // and is therefore not retried.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", notEx.ToString(), EventKind.Technical, LogLevel.Error, notEx);
                throw new CommonServiceException(ICSEventId.ICS0127, notEx);
            }
            catch (DirectoryNotFoundException dnEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", dnEx.ToString(), EventKind.Technical, LogLevel.Error, dnEx);
                throw new CommonServiceException(ICSEventId.ICS0127, dnEx);
            }
            catch (PathTooLongException ptlEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", ptlEx.ToString(), EventKind.Technical, LogLevel.Error, ptlEx);
                throw new CommonServiceException(ICSEventId.ICS0128, ptlEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
                throw new CommonServiceException(ICSEventId.ICS0131, secEx);
            }
            catch (IOException ioEx)
            {
                if (retry > 4)
                {
                    var logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", ioEx.ToString(), EventKind.Technical, LogLevel.Error);
                    throw new CommonServiceException(ICSEventId.ICS0117, ioEx);
                }

                var pause = CreateRandomTimeout();
                Logger.Instance()
                    ?.Log(
                        ICSEventId.ICS0117,
                        nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>",
                        $"File {GetFilePath(className)}is blocked. Waiting {pause}ms before trying again. Retry{retry}",
                        EventKind.Technical,
                        LogLevel.Warning);

                Thread.Sleep(pause);
                // An exception from the retry call leaves this catch block directly; the sibling
                // catch clauses of this try do not see it, so the inner call's handling is final.
                SerializeToDisk(objectToSerialize, className, retry + 1);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", unautEx.ToString(), EventKind.Technical, LogLevel.Error);
                throw new DeviceConfigException(SaveTextToFileFailed, unautEx);
            }
            catch (SerializationException serEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0144, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", serEx.ToString(), EventKind.Technical, LogLevel.Error);
                throw new DeviceConfigException(SaveTextToFileFailed, serEx);
            }
            catch (InvalidDataContractException invalidDcEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0135, nameof(FileIO) + "." + nameof(SerializeToDisk) + "<T>", invalidDcEx.ToString(), EventKind.Technical, LogLevel.Error);
                throw new DeviceConfigException(SaveTextToFileFailed, invalidDcEx);
            }
        }

        private static bool IsUserHasWriteAccessOnISPIDataFolder()
        {
            // Write access is equated with administrator membership as reported by
            // SystemInformation.IsUserAdministrator; the folder's ACL is not checked.
            return SystemInformation.IsUserAdministrator();
        }

        /// <param name="filePath"></param>
        /// <param name="fileContent"></param>
        /// <param name="callerMethodName"></param>
        /// <param name="retryCount"></param>
        /// <exception cref="CommonServiceException"></exception>
        /// <exception cref="DeviceConfigException"></exception>
        private void WriteAllTextToFile(string filePath, string fileContent, string callerMethodName, int retryCount = 0)
        {
            // Writes fileContent through a StreamWriter, which encodes UTF-8 without a byte-order
            // mark. FileMode.Create truncates an existing file or makes a new one, and
            // FileShare.None blocks other access meanwhile. After flushing, the Everyone rule is
            // added, and a new file gets a creation time of now.
            FileStream fileStream = null;
            StreamWriter stream = null;
            try
            {
                // Existence is checked before opening because FileMode.Create makes the file
                // exist; afterwards a new file could not be told apart from a replaced one.
                bool isFileNew = !File.Exists(filePath);
                fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);

                stream = new StreamWriter(fileStream);
                stream.Write(fileContent);
                stream.Flush();
                // SetFileSecurity works on the path while this writer still holds the file open,
                // and it swallows its own errors.
                SetFileSecurity(filePath);
                if (isFileNew)
                {
                    SetDirtyFileCreationDate(filePath, DateTime.Now, nameof(FileIO) + "." + nameof(WriteAllTextToFile));
                }
            }
            catch (FileNotFoundException notEx)
            {
                // The mapping differs from SerializeToDisk: only FileNotFoundException becomes
                // CommonServiceException, and every other listed error becomes
                // DeviceConfigException with the shared message, including a plain IOException
                // after the sixth attempt. Entries are logged under callerMethodName, so they name
                // the public save method.
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, nameof(FileIO) + "." + nameof(WriteAllTextToFile), notEx.ToString(), EventKind.Technical, LogLevel.Error, notEx);
                throw new CommonServiceException(ICSEventId.ICS0127, notEx);
            }
            catch (PathTooLongException pathEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0128, callerMethodName, pathEx.ToString(), EventKind.Technical, LogLevel.Error, pathEx);
                throw new DeviceConfigException(SaveTextToFileFailed, pathEx);
            }
            catch (DirectoryNotFoundException dnEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0127, callerMethodName, dnEx.ToString(), EventKind.Technical, LogLevel.Error, dnEx);
                throw new DeviceConfigException(SaveTextToFileFailed, dnEx);
            }
            catch (IOException ioEx)
            {
                // Retried attempts use retryCount 1 to 5. When the recursive call returns, this
                // frame's finally block still runs for its own handles.
                if (retryCount > 4)
                {
                    var logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0117, callerMethodName, ioEx.ToString(), EventKind.Technical, LogLevel.Error, ioEx);
                    throw new DeviceConfigException(SaveTextToFileFailed, ioEx);
                }

                var pause = CreateRandomTimeout();
                var logging = Logger.Instance();
                logging?.Log(ICSEventId.ICS0117, nameof(FileIO) + "." + nameof(WriteAllTextToFile), string.Format("File {0} is blocked. Waiting {1}ms before trying again: Retry{2}", filePath, pause, retryCount), EventKind.Technical, LogLevel.Warning);
                Thread.Sleep(pause);
                WriteAllTextToFile(filePath, fileContent, callerMethodName, retryCount + 1);
            }
            catch (UnauthorizedAccessException unautEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0136, callerMethodName, unautEx.ToString(), EventKind.Technical, LogLevel.Error, unautEx);
                throw new DeviceConfigException(SaveTextToFileFailed, unautEx);
            }
            catch (NotSupportedException notSupEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0145, callerMethodName, notSupEx.ToString(), EventKind.Technical, LogLevel.Error, notSupEx);
                throw new DeviceConfigException(SaveTextToFileFailed, notSupEx);
            }
            catch (SecurityException secEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0131, callerMethodName, secEx.ToString(), EventKind.Technical, LogLevel.Error, secEx);
                throw new DeviceConfigException(SaveTextToFileFailed, secEx);
            }
            catch (ArgumentException argEx)
            {
                var logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0123, callerMethodName, argEx.ToString(), EventKind.Technical, LogLevel.Error, argEx);
                throw new DeviceConfigException(SaveTextToFileFailed, argEx);
            }
            finally
            {
                // Closing the StreamWriter also closes the FileStream it wraps, so only one is
                // closed; the FileStream alone is closed when the writer was never created.
                if (stream != null)
                {
                    stream.Close();
                }
                else if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }

        private static void SetDirtyFileCreationDate(string filePath, DateTime dateTime, string callerMethodName)
        {
            // Sets a file's creation time to dateTime. Both writers pass DateTime.Now right after
            // creating a file, so ChangeDateOfFile sees the time this code created it. A null path
            // is ignored, and the listed failures are only logged.
            if (filePath == null)
            {
                return;
            }

            try
            {
                File.SetCreationTime(filePath, dateTime);
            }
            catch (Exception ex) when (ex is FileNotFoundException
                                       || ex is ArgumentException
                                       || ex is PathTooLongException
                                       || ex is IOException
                                       || ex is ArgumentOutOfRangeException
                                       || ex is UnauthorizedAccessException
                                       )
            {
                // ToShortTimeString puts only the time of day, not the date, into the log text.
                Logger.Instance()
                    ?.Log(
                        ICSEventId.ICS0001,
                        callerMethodName,
                        "Could not set file creation time to :" + dateTime.ToShortTimeString() + " for file: " + filePath + ".  Error message:" + ex.Message,
                        EventKind.Technical,
                        LogLevel.Error,
                        ex);
            }
        }

        private int CreateRandomTimeout()
        {
            // Random.Next excludes its upper bound, so pauses range from 100 to 399 ms and vary
            // between attempts.
            return _random.Next(100, 400);
        }
    }
}

/*
 * Declares file access for the common services. It loads and saves objects and strings in plain,
 * encrypted or password-encrypted files keyed by a class or base name, collects log files from
 * given paths, and clears the base file directory. A second contract reads local machine registry
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using IXVIVAN.meltaNex.CommonServices.Models;
using Microsoft.Win32;

namespace IXVIVAN.meltaNex.CommonServices.Interfaces
{
    /// <summary>
    /// The values 0 to 3 are explicit, and Application is the default kind in GetLogFilesInPaths.
    /// </summary>
    public enum LogFileType
    {
        Application = 0,
        ISIDSelfTest = 1,
        IMIBSelfTest = 2,
        ISIDR1SelfTest = 3
    }

    public interface IFileIO
    {
        bool DeleteBaseFilePathDirectoryContent();
        string FindCommonServicesPath();
        /// <summary>
        /// The date bounds are optional: both default to null, and the log file kind defaults to
        /// Application.
        /// </summary>
        ICollection<string> GetLogFilesInPaths(string[] applicationLogPaths, bool bOnlyLastLogFile, string searchPattern, LogFileType logFileType = LogFileType.Application, DateTime? startDate = null, DateTime? endDate = null);
        /// <summary>
        /// This is the only loader that reports success through an out flag; the other loaders
        /// return only the value.
        /// </summary>
        T LoadFromEncryptedFile<T>(string fileBaseName, out bool success, bool useEncryptionFileExtension = false, bool retry = true);
        T LoadFromFile<T>(string className);
        string LoadStringFromEncryptedFile(string className, bool useEncryptionFileExtension = false, bool retry = true);
        void SaveStringToEncryptedFile(string value, string className, bool useEncryptionFileExtension = false);
        void SetSelectedDrive(DriveInfo driveInfo);
        DateTime ChangeDateOfFile(string file, bool useEncryptionFileExtension = false);
        /// <summary>
        /// Optional defaults such as useEncryptionFileExtension = false are compiled into each call
        /// site, so changing one here takes effect only in callers that are rebuilt.
        /// </summary>
        void SaveToEncryptedFile<T>(T objectToSave, string className, bool useEncryptionFileExtension = false);
        void SaveToPasswordEncryptedFile<T>(string password, T objectToSave, string className, bool useEncryptionFileExtension = false);
        T LoadFromPasswordEncryptedFile<T>(string password, string className, bool useEncryptionFileExtension = false, bool retry = true);
        string LoadFromMockFile(string filename);
        /// <summary>
        /// Here retry is an int that defaults to 0, unlike the bool retry parameter of the load
        /// methods.
        /// </summary>
        void SerializeToDisk<T>(T objectToSerialize, string className, int retry = 0);
    }

    /// <summary>
    /// Interface for access to registry
    /// </summary>
    public interface IRegistryAccess
    {
        /// <summary>
        /// regView defaults to RegistryView.Default, which selects the registry view matching the
        /// bitness of the running process.
        /// </summary>
        string GetLocalMachineValueIfKeyExists(string keyName, string valueName, RegistryView regView = RegistryView.Default);
        string GetISPIAdminClientRegPath();
    }
}

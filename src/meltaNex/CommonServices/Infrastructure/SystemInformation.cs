/*
 * Collects facts about the local Windows machine (host name, CPU, model, vendor, OS, system type,
 * serial number, administrator status and mapped-drive paths), mostly through WMIInfo queries.
 * Each result is logged through the Logger singleton when an instance exists. Several getters put
 * a placeholder such as "0" or "Unknown" in place of an empty result. GetSerial tries several
 * sources in turn: a script in the admin client's install directory (found through
 * RegistryAccess), then WMI, then an XML test protocol file. CreateAdditionalAppInfoHeaders builds
 * application-info headers from assembly metadata on its first call and keeps them in a static
 * property for later calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Infrastructure;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models.Helper;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Security.Principal;
using System.Xml;
using System.IO;
using System.Xml.XPath;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// This static class retrieves system details for e.g. Computer host name, serial number, etc.
    /// </summary>
    internal static class SystemInformation
    {
        private static Dictionary<string, string> appInfoHeaderDictionary;

        /// <summary>
        /// Gets the Device Id as string
        /// </summary>
        internal static string GetClientId()
        {
            return MachineIdentifier.GetMachineGuid();
        }

        /// <summary>
        /// Cache filled by the first call to CreateAdditionalAppInfoHeaders. Once it is set, even
        /// to an empty dictionary, the assembly metadata is not read again.
        /// </summary>
        private static Dictionary<string, string> AppInfoHeaderDictionary { get; set; }

        /// <summary>
        /// Gets the computer host name as string.
        /// </summary>
        internal static string GetComputerHostName()
        {
            string hostName = string.Empty;
            try
            {
                // Environment.MachineName throws InvalidOperationException when the name cannot be
                // obtained. In that case the error is logged and the initial empty string is
                // returned.
                hostName = Environment.MachineName;
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetComputerHostname", "Computer host name: " + hostName, Logging.EventKind.Technical, Logging.LogLevel.Info);
            }
            catch (InvalidOperationException ex)
            {
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICS0001, "SystemInformation.GetComputerHostname", ex.Message, Logging.EventKind.Technical, Logging.LogLevel.Error, ex);
            }
            return hostName;
        }

        /// <summary>
        /// Gets the CPU details.
        /// </summary>
        /// <returns>Returns zero if CPu info is not available.</returns>
        internal static string GetCPU()
        {
            var cpu = WMIInfo.GetWMIInfo("Win32_processor", "Name");
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetCPU", "CPU : " + (string.IsNullOrEmpty(cpu) ? "0" : cpu), Logging.EventKind.Technical, Logging.LogLevel.Info);
            // "0" is returned in place of a null or empty WMI result, so callers never get an
            // empty CPU string.
            return !string.IsNullOrEmpty(cpu) ? cpu : "0";
        }

        /// <summary>
        /// Get mapped logical disk string if value is network drive else get actual disk.
        /// </summary>
        /// <param name="value">string of local or network disk</param>
        /// <returns>Mapped Logical Disk</returns>
        internal static string GetMappedLogicalDisk(string value)
        {
            // A null or empty path is rejected here, before Directory.GetDirectoryRoot would see
            // it.
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(ICSEventId.ICS0123.ToText() + " Cannot be null nor empty: ", nameof(value));
            }

            // For "Z:\data\file.txt" the root is "Z:\", and removing the separator leaves "Z:".
            // That is the form used as the name of a mapped logical disk in the WMI filter.
            string logdev = Directory.GetDirectoryRoot(value);
            logdev = logdev.Replace(Path.DirectorySeparatorChar.ToString(), string.Empty);
            // Single quotes in the drive name are escaped with a backslash so they cannot end the
            // quoted WQL string literal early.
            var retVal = WMIInfo.GetWMIInfo("Win32_MappedLogicalDisk", "ProviderName", "name ='" + logdev.Replace("'", "\\'") + "'");
            if (!string.IsNullOrEmpty(retVal))
            {
                //Replace the logical device in the value with the provider name.
                retVal = value.Replace(logdev, retVal);
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetMappedLogicalDisk", "Mapped logical disk : " + retVal, Logging.EventKind.Technical, Logging.LogLevel.Info);
                return retVal;
            }

            {
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetMappedLogicalDisk", "Mapped logical disk : " + value, Logging.EventKind.Technical, Logging.LogLevel.Info);
            }

            // If the drive is not mapped, such as a local disk, WMI returns nothing and the input
            // path is returned unchanged.
            return value;
        }

        /// <summary>
        /// Gets the physical machine model.
        /// </summary>
        internal static string GetModel()
        {
            var resultValue = WMIInfo.GetWMIInfo("Win32_Computersystem", "Model");
            // An empty model, or one starting with "# SMBIOS", is reported as "Unknown" rather
            // than "0".
            resultValue = ValidateIfAPPVAvailable(resultValue);
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetModel", "Model : " + resultValue, Logging.EventKind.Technical, Logging.LogLevel.Info);
            return resultValue;
        }

        /// <summary>
        /// Gets the Operatingsystem currently installed.
        /// </summary>
        internal static string GetOperatingSystem()
        {
            string value = WMIInfo.GetWMIInfo("Win32_OperatingSystem", "Caption");
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetOperatingsystem", "OS : " + (string.IsNullOrEmpty(value) ? "0" : value), Logging.EventKind.Technical, Logging.LogLevel.Info);
            // As with the CPU, an empty caption becomes "0".
            return string.IsNullOrEmpty(value) ? "0" : value;
        }

        /// <summary>
        /// Gets the Operatingsystem version currently installed.
        /// </summary>
        internal static string GetOperatingSystemVersion()
        {
            var version = WMIInfo.GetWMIInfo("Win32_OperatingSystem", "Version");
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetOperatingSystemVersion", "OS version : " + (string.IsNullOrEmpty(version) ? "0" : version), Logging.EventKind.Technical, Logging.LogLevel.Info);
            return string.IsNullOrEmpty(version) ? "0" : version;
        }

        /// <summary>
        /// Creates Additional AppInfo headers dictionary.
        /// </summary>
        internal static Dictionary<string, string> CreateAdditionalAppInfoHeaders(Dictionary<string, string> headers)
        {
            if (headers == null)
            {
                // A null argument is treated as an empty set of caller headers, so the result
                // holds only the app-info headers.
                headers = new Dictionary<string, string>();
            }

            // Cached path: the assembly lookups and their log entries are skipped.
            if (AppInfoHeaderDictionary != null)
            {
                // A caller that already sets X-ICS-Version or X-APP-Name or X-APP-Version keeps
                // its own value for that header.
                return headers.Concat(AppInfoHeaderDictionary.Where(keyValuePair => !headers.ContainsKey(keyValuePair.Key))).ToDictionary(keyValuePair => keyValuePair.Key, keyValuePair => keyValuePair.Value);
            }

            Dictionary<string, string> tempHeaders = new Dictionary<string, string>();

            Tuple<string, string> icsTuple = GetIcsAssemblyNameAndVersion();
            // Only the version of this library's assembly is sent; its name is not used.
            if (icsTuple != null)
            {
                tempHeaders.Add("X-ICS-Version", icsTuple.Item2);
            }

            Tuple<string, string> appTuple = GetEntryAssemblyNameAndVersion();
            // When there is no entry assembly, both X-APP headers are left out, and the cache
            // stays without them for later calls too.
            if (appTuple != null)
            {
                tempHeaders.Add("X-APP-Name", appTuple.Item1);
                tempHeaders.Add("X-APP-Version", appTuple.Item2);
            }

            // The cache is stored before merging, so it holds only the app-info headers and never
            // the first caller's own headers.
            AppInfoHeaderDictionary = tempHeaders;

            headers = headers.Concat(tempHeaders.Where(keyValuePair => !headers.ContainsKey(keyValuePair.Key))).ToDictionary(keyValuePair => keyValuePair.Key, keyValuePair => keyValuePair.Value);

            return headers;
        }

        internal static Tuple<string, string> GetEntryAssemblyNameAndVersion()
        {
            // GetEntryAssembly can return null, for example when managed code is started from an
            // unmanaged host. The null-conditional access then yields a null name and the method
            // returns null.
            var assemblyInfo = Assembly.GetEntryAssembly();
            var entryAssemblyName = assemblyInfo?.FullName.Split(',').FirstOrDefault();

            if (entryAssemblyName == null)
            {
                Logger logger = Logger.Instance();
                logger?.Log(ICSEventId.ICS0001, nameof(SystemInformation) + "." + nameof(GetEntryAssemblyNameAndVersion), "Unable to retrieve Assembly Info", EventKind.Technical, LogLevel.Warning);
                return null;
            }

            // The version is the file version read from the assembly's file on disk, not the
            // assembly version from its full name. It can be null if the file carries no version
            // resource.
            var entryAssemblyVersion = FileVersionInfo.GetVersionInfo(assemblyInfo.Location).FileVersion;
            Logger.Instance()?.Log(ICSEventId.ICSNone, nameof(SystemInformation) + "." + nameof(GetEntryAssemblyNameAndVersion), $"EntryAssembly: {assemblyInfo}, Version: {entryAssemblyVersion}", EventKind.Technical, LogLevel.Info);
            return Tuple.Create(entryAssemblyName, entryAssemblyVersion);
        }

        internal static Tuple<string, string> GetIcsAssemblyNameAndVersion()
        {
            // The executing assembly is the one containing this class, so this reports the
            // library's own name and file version.
            var assemblyInfo = Assembly.GetExecutingAssembly();
            var assemblyName = assemblyInfo.FullName.Split(',').FirstOrDefault();

            if (assemblyName == null)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, nameof(SystemInformation) + "." + nameof(GetIcsAssemblyNameAndVersion), "Unable to retrieve Assembly Info", EventKind.Technical, LogLevel.Warning);
                return null;
            }

            var assemblyVersion = FileVersionInfo.GetVersionInfo(assemblyInfo.Location).FileVersion;
            Logger logger = Logger.Instance();
            logger?.Log(ICSEventId.ICSNone, nameof(SystemInformation) + "." + nameof(GetIcsAssemblyNameAndVersion), "ICS Assembly Version: " + assemblyVersion, EventKind.Technical, LogLevel.Info);
            return Tuple.Create(assemblyName, assemblyVersion);
        }

        /// <summary>
        /// Gets the serial number of the physical machine.
        /// Firstly tries to read it from IMIB, then from ITOOL, then from the system.
        /// </summary>
        internal static string GetSerial()
        {
            // Sources are tried in order: script output, the ITOOL WMI value,
            // Win32_ComputerSystemProduct, then the XML test protocol. A later source is tried
            // only when the earlier ones gave nothing usable.
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetSerial", "Calculating serial number from IMIB...", Logging.EventKind.Technical, Logging.LogLevel.Info);
            // "0" is the marker for "no script result". It stays in place if the install location
            // is missing or the script fails, which lets the later check fall through.
            string serialNumberSelfTest = "0";

            Process process = null;
            try
            {
                //Read IMIB Serial Nr. using cscript in ISPIAdminClient installation directory.
                process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = @"cscript"
                };
                RegistryAccess registryAccess = new RegistryAccess();
                // The registry path is looked up in the default registry view. An error there
                // comes back as a CommonServiceException, which the catch below handles.
                string adminClientRegPath = registryAccess.GetISPIAdminClientRegPath();
                // Returns an empty string when the key or the value is absent, which leads to the
                // warning branch instead of running the script.
                string installLocation = registryAccess.GetLocalMachineValueIfKeyExists(adminClientRegPath, "InstallLocation");

                if (string.IsNullOrEmpty(installLocation))
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0123, "SystemInformation.GetSerial", "No install location for ISPI admin Client was determined. ", EventKind.Technical, LogLevel.Warning);
                }
                else
                {
                    startInfo.WorkingDirectory = installLocation;
                    // //B runs the script in batch mode and //Nologo suppresses the cscript
                    // banner, so standard output should carry only the serial number.
                    startInfo.Arguments = "//B //Nologo Model_Serialnr.vbs";
                    startInfo.RedirectStandardOutput = true;
                    // Output redirection requires UseShellExecute to be false.
                    startInfo.UseShellExecute = false;
                    process.StartInfo = startInfo;
                    StringWriter outputWriter = new StringWriter();
                    process.OutputDataReceived += (sender, e) =>
                    {
                        outputWriter.WriteLine(e.Data);
                    };

                    process.Start();
                    // Reading the whole output before WaitForExit prevents a hang when the child
                    // fills the pipe buffer and blocks. Output such as "AB12345\r\n" becomes
                    // "AB12345".
                    serialNumberSelfTest = process.StandardOutput.ReadToEnd().Trim().Replace("\r\n", string.Empty);
                    process.WaitForExit();
                    Logger.Instance()?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetSerial", "Serial number from IMIB: " + serialNumberSelfTest, Logging.EventKind.Technical, Logging.LogLevel.Info);
                }
            }
            catch (Exception ex) when (ex is CommonServiceException || ex is Win32Exception || ex is SystemException)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "SystemInformation.GetSerial", "Could not retrieve IMIB serial number. Calculating serial number using ITOOL...", Logging.EventKind.Technical, Logging.LogLevel.Error, ex);
            }
            finally
            {
                // The process object is disposed whether the script ran, was skipped or threw.
                process?.Dispose();
            }

            //SN number from IMIB
            if (!string.IsNullOrEmpty(serialNumberSelfTest) && serialNumberSelfTest != "0")
            {
                return serialNumberSelfTest;
            }

            try
            {
                //Serial number using ITOOL.
                string serialNumber = WMIInfo.GetWMIInfoITools("ITOOL", "SN");

                if (string.IsNullOrEmpty(serialNumber))
                {
                    serialNumber = WMIInfo.GetWMIInfo("Win32_ComputerSystemProduct", "IdentifyingNumber");
                    // "Not Applicable" (any casing) counts as no value, in the same way as an
                    // empty result.
                    if (string.IsNullOrEmpty(serialNumber) || serialNumber.Equals("Not Applicable", StringComparison.OrdinalIgnoreCase))
                    {
                        string resultValue = GetISIDR1SerialNumber();
                        // If the XML file gives nothing, the WMI value is kept and returned even
                        // when it is empty or "Not Applicable". The result of this chain can
                        // therefore be empty rather than "0".
                        if (!string.IsNullOrEmpty(resultValue))
                        {
                            serialNumber = resultValue;
                            Logger.Instance()?.Log(ICSEventId.ICSNone, "SystemInformation.GetSerial", "Serial number from system:  " + serialNumber, Logging.EventKind.Technical, Logging.LogLevel.Info);
                        }
                    }
                }

                return serialNumber;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is PlatformNotSupportedException)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0001, "SystemInformation.GetSerial", "No serial number Information available ", Logging.EventKind.Technical, Logging.LogLevel.Error, ex);
            }

            // "0" is returned only when the WMI/ITOOL chain throws one of the caught exception
            // types.
            return "0";
        }

        /// <summary>
        /// Gets the systemtype of the physical machine.
        /// </summary>
        internal static string GetSystemType()
        {
            string value = WMIInfo.GetWMIInfo("Win32_Computersystem", "SystemType");
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetSystemType", "System type : " + (string.IsNullOrEmpty(value) ? "0" : value), Logging.EventKind.Technical, Logging.LogLevel.Info);
            // An empty system type becomes "0".
            return string.IsNullOrEmpty(value) ? "0" : value;
        }

        /// <summary>
        /// Gets the HW Vendor of the physical machine.
        /// </summary>
        internal static string GetVendor()
        {
            string value = WMIInfo.GetWMIInfo("Win32_Computersystem", "Manufacturer");
            // The same "Unknown" substitution as GetModel applies to the manufacturer.
            value = ValidateIfAPPVAvailable(value);
            Logger logger = Logger.Instance();
            logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.GetVendor", "Vendor : " + value, Logging.EventKind.Technical, Logging.LogLevel.Info);
            return value;
        }

        /// <summary>
        /// Checks if APPV package is available, if it is available it returns "Unknown".
        /// </summary>
        /// <param name="resultValue">Name of the property which is being fetched using wmi query. </param>
        private static string ValidateIfAPPVAvailable(string resultValue)
        {
            // The prefix check ignores case, so values starting with "# smbios" are also treated
            // as unavailable.
            if (!string.IsNullOrEmpty(resultValue) && !resultValue.ToUpper().StartsWith("# SMBIOS", StringComparison.OrdinalIgnoreCase))
            {
                return resultValue;
            }

            return "Unknown";
        }

        /// <summary>
        /// Determines whether Current User is admin.
        /// </summary>
        internal static bool IsUserAdministrator()
        {
            bool isAdministrator;
            try
            {
                //bind to current identity
                var identity = WindowsIdentity.GetCurrent();

                var principal = new WindowsPrincipal(identity);
                //check if admin
                isAdministrator = principal.IsInRole(WindowsBuiltInRole.Administrator);
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICSNone, "SystemInformation.IsUserAdministrator", string.Format(CultureInfo.InvariantCulture, "User {0} is {1}", identity.Name, isAdministrator ? "Administrator" : "Normal user"), Logging.EventKind.Technical, Logging.LogLevel.Info);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                // Security, access and argument failures all give false, so a failed check reads
                // as a normal user.
                isAdministrator = false;
                Logger logger = Logger.Instance();
                logger?.Log(Logging.ICSEventId.ICS0001, "SystemInformation.IsUserAdministrator", ex.Message, Logging.EventKind.Technical, Logging.LogLevel.Error, ex);
            }

            return isAdministrator;
        }

        /// <summary>
        /// Gets the ISIDR1 serial number.
        /// </summary>
        private static string GetISIDR1SerialNumber()
        {
            // The file is looked for under the Program Files folder that Environment reports for
            // this process.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Siemens AG\\Selftest", "TestProtocol.xml");
            string serialNumber = string.Empty;

            // A missing file skips parsing. The method then logs and returns an empty string.
            if (File.Exists(path))
            {
                XmlNode node = null;
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(path);

                    if (xmlDoc.DocumentElement != null)
                    {
                        string nsUri = xmlDoc.DocumentElement.NamespaceURI;
                        // The document element's namespace is bound to the prefix "ab" because
                        // unprefixed XPath names only match elements with no namespace. The query
                        // therefore follows whatever namespace the file declares.
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(xmlDoc.NameTable);
                        nsManager.AddNamespace("ab", nsUri);
                        // Only the first SerialNumber under TestProtocol/Header is read;
                        // SelectSingleNode gives null if none exists.
                        node = xmlDoc.SelectSingleNode("//ab:TestProtocol/ab:Header/ab:SerialNumber", nsManager);
                    }
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is System.Security.SecurityException || ex is ArgumentException || ex is XPathException || ex is NullReferenceException)
                {
                    Logger logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0001, "SystemInformation.GetISIDR1SerialNumber", ex.Message, Logging.EventKind.Technical, Logging.LogLevel.Error, ex);
                }

                // A null node covers both a load or query failure caught above and a path with no
                // match.
                if (node == null)
                {
                    Logger logger = Logger.Instance();
                    logger?.Log(ICSEventId.ICS0123, "SystemInformation.GetISIDR1SerialNumber", "No ISIDR1 serial number", Logging.EventKind.Technical, Logging.LogLevel.Warning);
                    return string.Empty;
                }

                // InnerText joins all text beneath the node and may itself be empty.
                serialNumber = node.InnerText;
            }

            Logger.Instance()?.Log(ICSEventId.ICSNone, "SystemInformation.GetISIDR1SerialNumber", "Serial number from ISIDR1: " + serialNumber, Logging.EventKind.Technical, Logging.LogLevel.Info);

            return serialNumber;
        }
    }
}

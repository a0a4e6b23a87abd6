/*
 * Checks what an installation needs: file access, a reachable shared storage share, and enough
 * memory, CPU and disk space. Shared storage is tried in a fixed order: already available, then
 * credentials stored in the registry, then a fixed internal account for internal-location users,
 * and finally credentials requested through the installation callback. Credentials from the user
 * are encrypted with a key derived from the processor ID, and are saved only after they work.
 * Every connection attempt first drops any existing connection to the share. The system check
 * returns the failing requirements with their values instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncher.Contract;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes.Exceptions;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricLogging;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
    internal class IstaInstallationRequirements : IIstaInstallationsRequirements
    {
        private readonly IInstallationProcessCallback installationProcessCallback;
        private readonly IIstaRegistry istaRegistry;
        private readonly IOnlineUpdateMeltaNexService onlineUpdateService;
        private readonly IIstaLauncherService istaLauncherService;

        /// <summary>
        /// Built with the callback's ContinueAfterErrorAccessingFile method; CheckFileAccess only
        /// forwards to it.
        /// </summary>
        private readonly FileAccessChecker fileAccessChecker;

        /// <summary>
        /// All four dependencies are required, and each null throws ArgumentNullException. The
        /// configuration and the file-access checker are created here rather than passed in.
        /// </summary>
        public IstaInstallationRequirements(IIstaRegistry istaRegistry, IIstaLauncherService istaLauncherService, IOnlineUpdateMeltaNexService meltaNexService, IInstallationProcessCallback installationProcessCallback)
        {
            if (istaRegistry == null)
                throw new ArgumentNullException(nameof(istaRegistry));
            if (istaLauncherService == null)
                throw new ArgumentNullException(nameof(istaLauncherService));
            if (meltaNexService == null)
                throw new ArgumentNullException(nameof(meltaNexService));
            if (installationProcessCallback == null)
                throw new ArgumentNullException(nameof(installationProcessCallback));

            this.istaRegistry = istaRegistry;
            this.istaLauncherService = istaLauncherService;
            this.installationProcessCallback = installationProcessCallback;

            this.onlineUpdateService = meltaNexService;

            IstaLauncherConfig = new IstaLauncherConfiguration();
            fileAccessChecker = new FileAccessChecker(installationProcessCallback.ContinueAfterErrorAccessingFile);
        }

        #region Member of IIstaInstallationsRequirements

        public IIstaLauncherConfiguration IstaLauncherConfig { get; private set; }

        public IIstaRegistry IstaRegistry
        {
            get { return this.istaRegistry; }
        }

        public IOnlineUpdateMeltaNexService OnlineUpdateService
        {
            get
            {
                return this.onlineUpdateService;
            }
        }

        #endregion

        #region Member of IRequirementsCheck

        public void CheckFileAccess(FileInfo file, FileAccess fileAccess, FileShare fileShare, CancellationTokenSource cancellationTokenSource)
        {
            fileAccessChecker.CheckFileAccess(file, fileAccess, fileShare, cancellationTokenSource);
        }

        /// <summary>
        /// Returns when the share is reachable and otherwise throws
        /// SharedStorageNotAvailableException. The first task tries without asking the user. Only
        /// if it returns false are credentials requested, checked in a second task, and stored on
        /// success. Silent mode hides the dialog for the first task only; the second task always
        /// shows one.
        /// </summary>
        public void CheckSharedStorageAccess(bool silentMode)
        {
            TricLogger.Info(nameof(IstaInstallationRequirements) + ".CheckSharedStorageAccess()", $"called - silentMode: '{silentMode}'");

            // Runs as a background task so the modal progress dialog can stay up until it
            // finishes. Exceptions thrown inside the task surface when its result is read below.
            Task<bool> checkAccessTask1 = Task.Factory.StartNew(taskState =>
            {
                if (OnlineUpdateService.IsSharedStorageAvailable())
                    return true;

                var sharedStoragePath = OnlineUpdateService.GetMeltaNexSharedStoragePath();
                // An empty path, or a path that is not UNC such as a local folder, cannot be
                // connected with credentials. The task therefore throws instead of going on to the
                // credential attempts.
                var sharedStorageUri = string.IsNullOrEmpty(sharedStoragePath) ? null : new Uri(sharedStoragePath);
                if (sharedStorageUri == null || !sharedStorageUri.IsUnc)
                {
                    TricLogger.Debug("IstaInstallationRequirements.CheckSharedStorageAccess()", $"sharedStorageUri IsUnc: '{sharedStorageUri?.IsUnc}'");
                    throw new SharedStorageNotAvailableException(sharedStoragePath);
                }

                var storedCredentials = GetSharedStorageCredentials();
                // Success needs both a working connection and a fresh availability check. If
                // either fails, the next attempt is tried.
                if (storedCredentials != null && ConnectToSharedStorage(storedCredentials) && OnlineUpdateService.IsSharedStorageAvailable())
                {
                    return true;
                }

                // Internal-location users get one more attempt with a fixed service account before
                // the user is asked. The result of that attempt is final for this task.
                if (istaRegistry.IsInternalLocationUser())
                {
                    TricLogger.Debug(nameof(IstaInstallationRequirements) + ".CheckSharedStorageAccess", "Try to connect to shared storage using internal user credentials...");
                    var temp = ConnectToSharedStorage(new Tuple<string, string>("corp\\SVCUSER01", Encoding.UTF8.GetString(Convert.FromBase64String("IzExMTY2NmRjdjExIw=="))))
                                        && OnlineUpdateService.IsSharedStorageAvailable();
                    TricLogger.Debug(nameof(IstaInstallationRequirements) + ".CheckSharedStorageAccess", $"Internal user credentials connection is '{temp}'.");
                    return temp;
                }
                return false;
            }, null);

            // Without the dialog, GetResult below simply blocks the calling thread until the task
            // ends.
            if (!silentMode)
            {
                installationProcessCallback.ShowModalProgressDialogUntilTaskTermination(checkAccessTask1, null);
            }

            // GetAwaiter().GetResult() rethrows the task's own exception, such as
            // SharedStorageNotAvailableException, without wrapping it in an AggregateException.
            bool sharedStorageAvailable = checkAccessTask1.GetAwaiter().GetResult();
            TricLogger.Debug(nameof(IstaInstallationRequirements) + ".CheckSharedStorageAccess()", $"Check access task 1 returned with '{sharedStorageAvailable}'.");
            if (sharedStorageAvailable)
                return;
            
            // If the returned credentials are null, ConnectToSharedStorage returns false and the
            // method throws below.
            var credentials = installationProcessCallback.RequestUserCredentialsForSharedStorage();
            Task<bool> checkAccessTask2 = Task.Factory.StartNew(taskState => ConnectToSharedStorage(credentials) && OnlineUpdateService.IsSharedStorageAvailable(), null);

            installationProcessCallback.ShowModalProgressDialogUntilTaskTermination(checkAccessTask2, null);
            // Unlike GetResult above, Result wraps any exception from the task in an
            // AggregateException.
            sharedStorageAvailable = checkAccessTask2.Result;
            TricLogger.Debug(nameof(IstaInstallationRequirements) + ".CheckSharedStorageAccess()", $"Check access task 2 returned with '{sharedStorageAvailable}'.");
            if (!sharedStorageAvailable)
            {
                throw new SharedStorageNotAvailableException(OnlineUpdateService.GetMeltaNexSharedStoragePath());
            }

            // Credentials are saved only after they have produced a working connection.
            StoreSharedStorageCredentials(credentials);
        }

        /// <summary>
        /// Maps each failed requirement to an array of {actual, required}. An empty dictionary
        /// means either every check passed or the check was skipped. It is skipped when the
        /// registry does not require it, or when the CPU name contains i7-2610UE.
        /// </summary>
        public Dictionary<InsufficientSystemRequirement, int[]> CheckSystemRequirements(bool isProgammingEnabled)
        {
            Dictionary<InsufficientSystemRequirement, int[]> result = new Dictionary<InsufficientSystemRequirement, int[]>();
            if (!istaRegistry.IsSysCheckRequired())
                return result;

            var cpu = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", string.Empty) as string;
            if (!string.IsNullOrEmpty(cpu) && cpu.Contains("i7-2610UE"))
            {
                TricLogger.Info(string.Format("{0}.{1}()", nameof(IstaInstallationRequirements), "CheckSystemRequirements"), "System uses CPU i7-2610UE (IMIB R2). System requirement check skipped.");
                return result;
            }

            // Thresholds are in MB, MHz, cores and GB. Enabling programming raises the memory
            // floor from 2800 to 3800 MB.
            var requiredMemory = isProgammingEnabled ? 3800 : 2800;
            var requiredFrequencyMax = 2050;
            var requiredFrequency = 1750;
            var requiredFrequencyLow = 1500;
            var requiredCores = 2;
            var requiredCoresMax = 4;
            var requiredCoresUltimate = 8;
            var requiredHddSize = 150;

            var memory = GetMemoryCapacityInMBytes();
            var cpuFrequency = (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", 0);
            var cpuCores = Environment.ProcessorCount;
            var size = GetTotalSizeOfHddInGBytes();

            // Memory equal to the threshold also fails. For example, with programming enabled,
            // 3800 MB is reported as {3800, 3800}.
            if (memory <= requiredMemory)
            {
                TricLogger.Warning(nameof(IstaInstallationRequirements) + ".CheckSystemRequirements()", "Using ISTA functionality requires at least {0} MBytes of physical memory. System provide only {1} MBytes.", requiredMemory, memory);
                result.Add(InsufficientSystemRequirement.MemorySize, new[] { memory, requiredMemory });
            }
            // The CPU branches are exclusive, so at most one pair of CPU entries is added. For
            // example, 1900 MHz with 2 cores matches here. 1600 MHz with 4 cores skips this
            // branch, since 4 is not below 4, and matches the next one. 1400 MHz with 8 cores
            // matches only the last branch.
            if (cpuFrequency < requiredFrequencyMax && cpuCores < requiredCoresMax)
            {
                TricLogger.Warning(nameof(IstaInstallationRequirements) + ".CheckSystemRequirements()", "Using ISTA functionality requires at least {0} MHz per CPU and {1} CPU cores. System provide only {2} MHz per CPU and {3} CPU cores.",
                    requiredFrequencyMax, requiredCores, cpuFrequency, cpuCores);
                result.Add(InsufficientSystemRequirement.CpuFrequency, new[] { cpuFrequency, requiredFrequencyMax });
                result.Add(InsufficientSystemRequirement.CpuCore, new[] { cpuCores, requiredCores });
            }
            else if ((cpuFrequency < requiredFrequency && cpuCores <= 4) || cpuCores < requiredCores)
            
            {
                TricLogger.Warning(nameof(IstaInstallationRequirements) + ".CheckSystemRequirements()", "Using ISTA functionality requires at least {0} MHz per CPU and {1} CPU cores. System provide only {2} MHz per CPU and {3} CPU cores.",
                    requiredFrequencyMax, requiredCores, cpuFrequency, cpuCores);
                result.Add(InsufficientSystemRequirement.CpuFrequency, new[] { cpuFrequency, requiredFrequency });
                result.Add(InsufficientSystemRequirement.CpuCore, new[] { cpuCores, requiredCores });
            }           
            else if (cpuFrequency < requiredFrequencyLow && cpuCores >= requiredCoresUltimate )

            {
                TricLogger.Warning(nameof(IstaInstallationRequirements) + ".CheckSystemRequirements()", "Using ISTA functionality requires at least {0} MHz per CPU and {1} CPU cores. The process of installation will continue, even if System provide only {2} MHz per CPU and {3} CPU cores.",
                    requiredFrequencyMax, requiredCores, cpuFrequency, cpuCores);
                result.Add(InsufficientSystemRequirement.CpuFrequencyEightCore, new[] { cpuFrequency, requiredFrequency });
                result.Add(InsufficientSystemRequirement.CpuEightCore, new[] { cpuCores, requiredCores });
            }
            
            // The value compared is the total size of the drive holding the installation location,
            // in whole GB rounded down.
            if (size < requiredHddSize)
            {
                TricLogger.Warning(nameof(IstaInstallationRequirements) + ".CheckSystemRequirements()", "Using ISTA functionality requires at least {0} GBytes available disk space. System provide only {1} GBytes.", requiredHddSize, size);
                result.Add(InsufficientSystemRequirement.HddSize, new[] { size, requiredHddSize });
            }

            return result;

        }


        /// <summary>
        /// Removes a connection only when the path is UNC and NetUtils reports an existing
        /// connection to it. Otherwise it only logs that there is nothing to drop.
        /// </summary>
        public void DropConnectionToSharedStorageIfExists()
        {
            var sharedStorage = OnlineUpdateService.GetMeltaNexSharedStoragePath();
            if (string.IsNullOrEmpty(sharedStorage))
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(DropConnectionToSharedStorageIfExists)}", "Shared storage is null or empty.");
                return;
            }
            // Trailing slashes are trimmed, so for example \\server\share\ is checked and deleted
            // as \\server\share.
            sharedStorage = sharedStorage.TrimEnd('\\', '/');
            var sharedStorageUri = new Uri(sharedStorage);
            if (sharedStorageUri.IsUnc && NetUtils.ConnectionToShareExists(sharedStorage, true))
            {
                TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(DropConnectionToSharedStorageIfExists)}", "Call 'net use \"{0}\" /DELETE /YES' ...", sharedStorage);
                // Quotes are removed from the path before it is wrapped in quotes, so the net use
                // argument stays one quoted token.
                var result = NetUtils.CallNetProcess(string.Format(System.Globalization.CultureInfo.InvariantCulture, "use \"{0}\" /DELETE /YES", sharedStorage.Replace("\"", string.Empty)), true);
                TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(DropConnectionToSharedStorageIfExists)}", "Success: {0}", result);
                return;
            }
            TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(DropConnectionToSharedStorageIfExists)}", "Nothing to drop.");
        }

        /// <summary>
        /// Expands environment variables in the registry path and creates the folder if it is
        /// missing, before returning it.
        /// </summary>
        public string GetDownloadLocation()
        {
            var downloadLocation = ExpandEnvironementVariablePath(istaRegistry.GetDownloadLocation());

            if (!Directory.Exists(downloadLocation))
                Directory.CreateDirectory(downloadLocation);

            return downloadLocation;
        }

        /// <summary>
        /// Same pattern as GetDownloadLocation, applied to the package path.
        /// </summary>
        public string GetIstaPackagePath()
        {
            var packagePath = ExpandEnvironementVariablePath(istaRegistry.GetIstaPackagePath());

            if (!Directory.Exists(packagePath))
                Directory.CreateDirectory(packagePath);

            return packagePath;
        }

        public bool IsMeltaNexActive()
        {
            return OnlineUpdateService.IsAvailable();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Expands %VAR% references only when a percent sign is present, then collapses each
        /// doubled backslash to one. For example, C:\Data\\Ista becomes C:\Data\Ista.
        /// </summary>
        public static string ExpandEnvironementVariablePath(string path)
        {
            if(path != null && path.Contains("%")) path = Environment.ExpandEnvironmentVariables(path);
            return path.Replace("\\\\", "\\");
        }

        private static int GetCpuFrequencyInMhz()
        {
            return (int)Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "~MHz", 0);
        }
        
        private static int GetMemoryCapacityInMBytes()
        {
            // Shifting right by 20 divides bytes by 1,048,576, giving whole MB rounded down. For
            // example, 8,589,934,592 bytes gives 8192.
            return (int)(new ComputerInfo().TotalPhysicalMemory >> 20);
        }

        /// <summary>
        /// Returns the named property of the first WMI result as text, or null when the query
        /// yields no result.
        /// </summary>
        private static string GetObjectFromSystemManagement(string query, string searchObject)
        {
            using (var results = new System.Management.ManagementObjectSearcher(query).Get().GetEnumerator())
            {
                if (results.MoveNext())
                    return results.Current[searchObject].ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns false for null credentials without touching the network. Otherwise it drops any
        /// existing connection to the share, then asks NetUtils to connect with the given user and
        /// password and returns its result.
        /// </summary>
        private bool ConnectToSharedStorage(Tuple<string, string> credentials)
        {
            if (credentials == null)
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(ConnectToSharedStorage)}()", @"Credentials is null returned 'false'.");
                return false;
            }
            TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(ConnectToSharedStorage)}()", @"called with user: '" + credentials.Item1 + "'");
            DropConnectionToSharedStorageIfExists();
            var inputPath = OnlineUpdateService.GetMeltaNexSharedStoragePath();
            var result = NetUtils.EstablishNetworkConnection(string.IsNullOrEmpty(inputPath) ? null : new Uri(inputPath), credentials.Item1, credentials.Item2);
            TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(ConnectToSharedStorage)}()", $"Returned '{result}'.");
            return result;
        }

        /// <summary>
        /// Reads the user and encrypted password from the registry. No user, or a decryption
        /// failure, yields null, which CheckSharedStorageAccess treats as no stored credentials. An
        /// empty stored password gives the user with a null password.
        /// </summary>
        private Tuple<string, string> GetSharedStorageCredentials()
        {
            var user = istaRegistry.GetSharedStorageUser();
            if (string.IsNullOrEmpty(user))
            {
                TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(GetSharedStorageCredentials)}", "No stored credentials found.");
                return null;
            }
            var encryptedPassword = istaRegistry.GetSharedStoragePassword();
            string password;
            try
            {
                // The key comes from the processor ID read through WMI. A stored password
                // therefore decrypts only where the same ID is reported as when
                // StoreSharedStorageCredentials encrypted it.
                password = string.IsNullOrEmpty(encryptedPassword) ? null : AesEncryption.Decrypt(encryptedPassword, GetObjectFromSystemManagement("Select * From Win32_processor", "ProcessorID"), "ENCRYPTION_SALT_PLACEHOLDER");
            }
            catch (Exception)
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(GetSharedStorageCredentials)}", "Password could not be decrypted!");
                return null;
            }
            TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(GetSharedStorageCredentials)}", "Stored credentials found. (User '{0}', Password: {1})", user, string.IsNullOrEmpty(encryptedPassword) ? "<empty>" : "***");
            return new Tuple<string, string>(user, password);
        }

        private int GetTotalSizeOfHddInGBytes()
        {
            // Shifting right by 30 turns bytes into whole GB rounded down. For example,
            // 256,060,514,304 bytes gives 238.
            return (int)(new DriveInfo(istaRegistry.GetIstaInstallationLocation()).TotalSize >> 30);
        }

        /// <summary>
        /// Skips storing when the credentials or user name are missing, or when encryption fails.
        /// An empty password is saved as an empty string instead of being encrypted.
        /// </summary>
        private void StoreSharedStorageCredentials(Tuple<string, string> credentials)
        {
            if (credentials == null)
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(StoreSharedStorageCredentials)}", "No credentials given.");
                return;
            }
            if (string.IsNullOrEmpty(credentials.Item1))
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(StoreSharedStorageCredentials)}", "User name is not given.");
                return;
            }
            string encryptedPassword;
            try
            {
                encryptedPassword = string.IsNullOrEmpty(credentials.Item2) ? string.Empty : AesEncryption.Encrypt(credentials.Item2, GetObjectFromSystemManagement("Select * From Win32_processor", "ProcessorID"), "ENCRYPTION_SALT_PLACEHOLDER");
            }
            catch (Exception)
            {
                TricLogger.Warning($"{nameof(IstaInstallationRequirements)}.{nameof(StoreSharedStorageCredentials)}", "Password could not be encrypted! Credentials will not be stored.");
                return;
            }
            // Saving goes through the launcher service, while GetSharedStorageCredentials reads
            // the values back from the registry.
            istaLauncherService.SaveSharedStorageCredentials(credentials.Item1, encryptedPassword);
            TricLogger.Debug($"{nameof(IstaInstallationRequirements)}.{nameof(StoreSharedStorageCredentials)}", "Credentials stored. (User: '{0}', Password: {1})", credentials.Item1, string.IsNullOrEmpty(encryptedPassword) ? "<empty>" : "***");
        }
        #endregion
    }
}

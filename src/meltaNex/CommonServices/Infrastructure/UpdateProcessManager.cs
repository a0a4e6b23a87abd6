/*
 * Launches an external updater executable for the running application, passing it the entry
 * assembly's path, a pipe-separated URL list and extra arguments. ExecuteSetup finds the updater
 * through GetUpdaterPath, which looks beside the entry assembly first and falls back to an install
 * location read from the local-machine registry. It then builds the command line, checks that the
 * file exists, and hands off to StartUpdaterService, which starts the process without waiting for
 * it. Exceptions that are not BaseException are logged and rethrown wrapped in
 * CommonServiceException.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using IXVIVAN.meltaNex.CommonServices.Exceptions;
using IXVIVAN.meltaNex.CommonServices.Interfaces;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Models;
using Microsoft.Win32;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
	internal class UpdateProcessManager
	{
		internal void ExecuteSetup(Uri[] urls, string arguments, bool restart, IRegistryAccess registryAccess)
		{
			try
			{
				string entryAssemblyPath = UpdateProcessManager.GetEntryAssemblyPath(Assembly.GetEntryAssembly());
				// Copied because GetUpdaterPath clears it by ref when there is no entry assembly,
				// which switches the mode to execute_norestart.
				bool restartAfterUpdate = restart;
				string updaterPath = UpdateProcessManager.GetUpdaterPath(ref restartAfterUpdate, registryAccess);
				string urlList = string.Empty;
				if (urls != null)
				{
					// Each Uri is followed by a pipe, and a null entry adds an empty segment: {a,
					// null, b} gives "a||b|" before trimming.
					urlList = urls.Aggregate(string.Empty, (string current, Uri uri) => current + uri?.ToString() + "|");
					if (urlList.Length > 0)
					{
						// Drops the trailing pipe; a non-null empty array leaves the string empty.
						urlList = urlList.Substring(0, urlList.Length - 1);
					}
				}
				string extraArguments = arguments ?? string.Empty;
				string updaterMode = (restartAfterUpdate ? "execute" : "execute_norestart");
				// Example: execute "C:\App\app.exe" "a|b" "" when there are no extra arguments.
				string updaterArguments = updaterMode + " \"" + entryAssemblyPath + "\" \"" + urlList + "\" \"" + extraArguments + "\"";
				string workingDirectory = Path.Combine(ConfigurationHelper.FindISPIDataPath(), "IXVIVAN\\ISPI\\temp\\MELTANEX\\ISPI Admin Client");
				// When both lookups failed, updaterPath is empty, and FileInfo throws
				// ArgumentException, which the filter below logs and wraps as ICS0001.
				FileInfo fileInfo = new FileInfo(updaterPath);
				if (!fileInfo.Exists)
				{
					Logger logger = Logger.Instance();
					if (logger != null)
					{
						logger.Log(ICSEventId.ICS0122, "UpdateProcessManager.ExecuteSetup", "Update service EXE not available ( path: " + fileInfo?.ToString() + ")", EventKind.Technical, LogLevel.Error);
					}
					throw new CommonServiceException(ICSEventId.ICS0122.ToText() + "-UpdateProcessManager.ExecuteSetup Update service EXE not available");
				}
				UpdateProcessManager.StartUpdaterService(updaterPath, updaterArguments, workingDirectory);
			}
			catch (Exception ex) when (!(ex is BaseException))
			{
				Logger logger = Logger.Instance();
				if (logger != null)
				{
					logger.Log(ICSEventId.ICS0001, "UpdateProcessManager.ExecuteSetup", ex.Message, EventKind.Technical, LogLevel.Error);
				}
				throw new CommonServiceException(ICSEventId.ICS0001, ex);
			}
		}

		private static string GetEntryAssemblyPath(Assembly assembly)
		{
			string result = string.Empty;
			if (assembly != null)
			{
				result = assembly.Location;
			}
			return result;
		}

		private static string GetUpdaterPath(ref bool restart, IRegistryAccess registryAccess)
		{
			Assembly entryAssembly = Assembly.GetEntryAssembly();
			string result = string.Empty;
			if (entryAssembly != null)
			{
				string directoryName = Path.GetDirectoryName(UpdateProcessManager.GetEntryAssemblyPath(entryAssembly));
				if (directoryName != null)
				{
					result = Path.Combine(directoryName, "Updater.exe");
				}
			}
			else
			{
				restart = false;
			}
			try
			{
				// The registry fallback runs when no local path could be built or when Updater.exe
				// is not beside the entry assembly.
				if (string.IsNullOrEmpty(result) || !File.Exists(result))
				{
					if (registryAccess == null)
					{
						registryAccess = new RegistryAccess();
					}
					string iSPIAdminClientRegPath = registryAccess.GetISPIAdminClientRegPath();
					string directory = registryAccess.GetLocalMachineValueIfKeyExists(iSPIAdminClientRegPath, "InstallLocation", RegistryView.Default);
					// Forward slashes in the registry value are turned into the platform separator
					// before the file name is appended.
					result = Path.Combine(directory.Replace('/', Path.DirectorySeparatorChar), "Updater.exe");
				}
			}
			catch (Exception ex) when (ex is SecurityException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is CommonServiceException)
			{
				Logger logger = Logger.Instance();
				if (logger != null)
				{
					logger.Log(ICSEventId.ICS0001, "UpdateProcessManager.GetUpdaterPath", string.Format("Could not get application pat and instalation path from registry: Error {0}", ex), EventKind.Technical, LogLevel.Error, ex);
				}
			}
			return result;
		}

		private static void StartUpdaterService(string fileName, string arguments, string workingDirectory)
		{
			Logger logger = Logger.Instance();
			if (logger != null)
			{
				logger.Log(ICSEventId.ICSNone, "UpdateProcessManager.StartUpdaterService", "Start IXVIVAN ISPI MaintenanceService - FileName: " + fileName + " Arguments: " + arguments + " WorkingDirectory: " + workingDirectory, EventKind.Technical, LogLevel.Info);
			}
			Process process = null;
			try
			{
				process = new Process();
				process.StartInfo = new ProcessStartInfo
				{
					FileName = fileName,
					Arguments = arguments,
					WorkingDirectory = workingDirectory
				};
				// Start returns without waiting; a failure here is only logged, so ExecuteSetup
				// still returns normally.
				process.Start();
			}
			catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
			{
				Logger.Instance()?.Log(ICSEventId.ICS0001, "UpdateProcessManager.StartUpdaterService", string.Format("Unable to start update process: {0}", ex), EventKind.Technical, LogLevel.Error, ex);
			}
			finally
			{
				if (process != null)
				{
					// Disposing releases this object's handle; the started updater keeps running.
					process.Dispose();
				}
			}
		}
	}
}

/*
 * Reports whether the machine-level environment variable ISPITS is set to "true", and logs each
 * decision. The answer is computed on the first call and cached in a static field. Later calls
 * return the cached value without reading the environment or logging again. If reading the
 * variable fails, the cause is logged and the mode is treated as inactive for the rest of the
 * process.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using IXVIVAN.meltaNex.CommonServices.Logging;
using IXVIVAN.meltaNex.CommonServices.Helper;
using System.Security;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
	/// <summary>
	/// Determines whether the terminal server mode is active.
	/// </summary>	
	public class TerminalServerHelper
	{
		/// <summary>
		/// Null means the check has not run yet; after the first call it holds the result.
		/// </summary>
		private static bool? _IsTerminalServerModeActive = null;

		internal static bool IsTerminalServerModeActive()
		{
			if (_IsTerminalServerModeActive != null)
			{
				return (bool)_IsTerminalServerModeActive;
			}

			try
			{
				// In TerminalServer mode always the Environment Variable "ISPITS" is set to "true".

				String ispitsterminalserver = System.Environment.GetEnvironmentVariable("ISPITS", System.EnvironmentVariableTarget.Machine);

				if (!string.IsNullOrEmpty(ispitsterminalserver))
				{
					Logger.Instance()?.Log(ICSEventId.ICSNone, "SystemInformation.IsTerminalServerActive()", "Terminal Server Variable contains: " + ispitsterminalserver, EventKind.Functional, LogLevel.Info);

					// The comparison ignores case, so "TRUE" counts as active. Any other non-empty
					// value, for example "yes", counts as inactive.
					if (ispitsterminalserver.Equals("true", StringComparison.OrdinalIgnoreCase))
					{
						Logger.Instance()?.Log(ICSEventId.ICSNone, "SystemInformation.IsTerminalServerActive()", "Terminal Server Mode is ACTIVE", EventKind.Functional, LogLevel.Info);
						_IsTerminalServerModeActive = true;
						return true;
					}
				}

				Logger.Instance()?.Log(ICSEventId.ICSNone, "SystemInformation.IsTerminalServerActive()", "Terminal Server Mode is NOT ACTIVE", EventKind.Functional, LogLevel.Info);
				_IsTerminalServerModeActive = false;
				return false;
			}
			catch (ArgumentException ae)
			{
				// Argument and security failures are cached as false as well, so the lookup is not
				// retried.
				Logger.Instance()?.Log(ICSEventId.ICS0123, "SystemInformation.IsTerminalServerModeActive()", string.Format("Could not determine Terminal Server Mode: Error {0}", ae), EventKind.Technical, LogLevel.Error, ae);
                _IsTerminalServerModeActive = false;
                return false;
			}
			catch (SecurityException se)
			{
				Logger.Instance()?.Log(ICSEventId.ICS0131, "SystemInformation.IsTerminalServerModeActive()", string.Format("Could not determine Terminal Server Mode: Error {0}", se), EventKind.Technical, LogLevel.Error, se);
                _IsTerminalServerModeActive = false;
                return false;
			}
		}
	}
}

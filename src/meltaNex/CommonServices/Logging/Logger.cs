/*
 * Wraps one log4net logger in a process-wide singleton. The wrapper formats each entry as event
 * id, kind, source and message, maps its own LogLevel enum onto log4net levels, and can change the
 * logger's level at run time from a name. Callers get the shared object through Instance() and
 * call Log or ChangeLogLevel on it. A level change alters the hierarchy logger that every later
 * Log call writes through.
 */
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System.Diagnostics;
using System;

namespace IXVIVAN.meltaNex.CommonServices.Logging
{
    /// <summary>
    /// The log4net logger of CommonServices. The host configures log4net; until then nothing is written.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Created once when the type is initialized; Instance() returns this same object on every
        /// call.
        /// </summary>
        private static readonly Logger instance = new Logger();

        /// <summary>
        /// A named logger from the repository tied to this assembly; ChangeLogLevel replaces its
        /// level.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(typeof(Logger).Assembly, "IXVIVAN.meltaNex.CommonServices");

        public static Logger Instance()
        {
            return instance;
        }

        public static string GetCommonServiceVersionString()
        {
            // Reads FileVersion from the file at the assembly's location, and puts a leading space
            // first so the result can be appended directly after other text.
            return " Version: " + FileVersionInfo.GetVersionInfo(typeof(Logger).Assembly.Location).FileVersion;
        }

        public void Log(ICSEventId eventId, string source, string message, EventKind kind, LogLevel level, Exception exception = null)
        {
            // For kind Functional, source S and level Error, the entry reads as the event id's
            // text, then " [Functional] S: " and the message, at log4net Error, with any exception
            // attached.
            log.Logger.Log(typeof(Logger), ToLevel(level), eventId.ToText() + " [" + kind + "] " + source + ": " + message, exception);
        }

        /// <summary>
        /// Takes a LogLevel name, e.g. the outlet's CLIENT_LOG_LEVEL "Debug"; an unknown name keeps the current level.
        /// </summary>
        public void ChangeLogLevel(string level)
        {
            LogLevel logLevel;
            // The parse ignores case, so "debug" works as well as "Debug". Numeric strings parse
            // too: "3" gives Error, while an undefined number such as "9" falls through ToLevel to
            // Info.
            if (!Enum.TryParse(level, true, out logLevel))
            {
                Log(ICSEventId.ICS0022, "Logger.ChangeLogLevel", "Unknown log level: " + level, EventKind.Technical, LogLevel.Warning);
                return;
            }

            ((log4net.Repository.Hierarchy.Logger)log.Logger).Level = ToLevel(logLevel);
            ((Hierarchy)log.Logger.Repository).RaiseConfigurationChanged(EventArgs.Empty);
            // This entry is written after the new level is set, so at Warning or above the Info
            // entry is itself filtered out.
            Log(ICSEventId.ICS0022, "Logger.ChangeLogLevel", "Log level changed to " + logLevel, EventKind.Technical, LogLevel.Info);
        }

        /// <summary>
        /// Only Debug, Warning, Error and Fatal are mapped explicitly; Info and any other value
        /// become log4net Info.
        /// </summary>
        private static Level ToLevel(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return Level.Debug;
                case LogLevel.Warning:
                    return Level.Warn;
                case LogLevel.Error:
                    return Level.Error;
                case LogLevel.Fatal:
                    return Level.Fatal;
                default:
                    return Level.Info;
            }
        }
    }

    /// <summary>
    /// Log prints the kind in square brackets inside each entry.
    /// </summary>
    public enum EventKind
    {
        Technical,
        Functional
    }

    /// <summary>
    /// The digits in each name are not its value: ICS0022 is 11 and ICS5066 is 41, because the
    /// values run 0 to 41 in declaration order.
    /// </summary>
    public enum ICSEventId
    {
        ICSNone = 0,
        ICS0001 = 1,
        ICS0002 = 2,
        ICS0003 = 3,
        ICS0004 = 4,
        ICS0005 = 5,
        ICS0007 = 6,
        ICS0008 = 7,
        ICS0009 = 8,
        ICS0010 = 9,
        ICS0015 = 10,
        ICS0022 = 11,
        ICS0046 = 12,
        ICS0049 = 13,
        ICS0115 = 14,
        ICS0116 = 15,
        ICS0117 = 16,
        ICS0122 = 17,
        ICS0123 = 18,
        ICS0124 = 19,
        ICS0125 = 20,
        ICS0126 = 21,
        ICS0127 = 22,
        ICS0128 = 23,
        ICS0129 = 24,
        ICS0130 = 25,
        ICS0131 = 26,
        ICS0132 = 27,
        ICS0133 = 28,
        ICS0134 = 29,
        ICS0135 = 30,
        ICS0136 = 31,
        ICS0137 = 32,
        ICS0139 = 33,
        ICS0140 = 34,
        ICS0141 = 35,
        ICS0142 = 36,
        ICS0143 = 37,
        ICS0144 = 38,
        ICS0145 = 39,
        ICS0146 = 40,
        ICS5066 = 41
    }

    /// <summary>
    /// The numbers do not follow severity, since Info is 0 and Debug is 1, so compare levels
    /// through ToLevel rather than by their numbers.
    /// </summary>
    public enum LogLevel
    {
        Info = 0,
        Debug = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4
    }
}

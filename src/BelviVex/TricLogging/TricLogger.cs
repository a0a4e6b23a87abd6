/*
 * A static log4net front end that prefixes every message with a caller name and formats it with
 * German culture rules before passing it to one logger. The logger is created, and log4net
 * configured from the application configuration, on first use of the class. Error, Info and
 * Warning go through one level switch, while Debug and Fatal call the logger directly.
 * CurrentMethod gives callers a "Type.Method()" string to pass as the method argument.
 */
namespace IXVIVAN.BelviVex.TricLogging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.Reflection;

    using log4net;
    using log4net.Config;

    public static class TricLogger
    {
        /// <summary>
        /// Culture used for every placeholder, so numbers use German separators, e.g. 1.5 is
        /// written "1,5".
        /// </summary>
        private static readonly CultureInfo LogCulture = CultureInfo.CreateSpecificCulture("de-DE");

        private static readonly ILog Logger = InitializeLogger();

        public static string CurrentMethod()
        {
            // Frame 1 is the method that called CurrentMethod, not CurrentMethod itself. A method
            // with no declaring type yields an empty string.
            var method = new StackFrame(1).GetMethod();
            return ((method != null) && method.DeclaringType != null) ? method.DeclaringType.Name + "." + method.Name + "()" : string.Empty;
        }

        public static void Debug(string method, string format, params object[] args)
        {
            // The text is formatted twice, here and in Fatal and WriteTraceEntry. BuildEntry makes
            // "method - format" with the format's placeholders intact, then args fill them, e.g.
            // ("A.B()", "got {0}", 7) gives "A.B() - got 7". Braces in method or format are read
            // as placeholders unless args is null.
            var message = BuildEntry(method, format);
            var entry = (args == null) ? message : string.Format(LogCulture, message, args);

            Logger.Debug(entry);
        }

        public static void Error(string method, string format,  params object[] args)
        {
            WriteTraceEntry(method, format, "ERROR", args);
        }

        public static void ErrorException(string method, Exception exception)
        {
            Error(method, "failed with exception: {0}", exception);
        }

        public static void Fatal(string method, string format, params object[] args)
        {
            var message = BuildEntry(method, format);
            var entry = (args == null) ? message : string.Format(LogCulture, message, args);

            Logger.Fatal(entry);
        }

        public static void Info(string method, string format, params object[] args)
        {
            WriteTraceEntry(method, format, "INFO", args);
        }

        public static void Warning(string method, string format,  params object[] args)
        {
            WriteTraceEntry(method, format, "WARNING", args);
        }

        public static void WarningException(string method, Exception exception)
        {
            // exception.ToString() is called here, so a null exception throws. ErrorException
            // instead passes the object, and a null there prints as empty.
            Warning(method, "failed with exception: {0}", exception.ToString());
        }

        #region Private methods

        private static string BuildEntry(string method, string format)
        {
            return string.Format(LogCulture, "{0} - {1}", method, format);
        }

        private static ILog InitializeLogger()
        {
            // Configure reads the log4net settings from the application configuration once, in the
            // static initializer, before any message is written.
            var logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().ReflectedType);
            XmlConfigurator.Configure();
            return logger;
        }

        private static void WriteTraceEntry(string method, string format, string level, params object[] args)
        {
            var message = BuildEntry(method, format);
            var entry = (args == null) ? message : string.Format(LogCulture, message, args);

            // Only the three level strings used above are handled; any other string logs nothing.
            switch (level)
            {
                case "WARNING":
                    Logger.Warn(entry);
                    break;
                case "INFO":
                    Logger.Info(entry);
                    break;
                case "ERROR":
                    Logger.Error(entry);
                    break;
            }
        }

        #endregion
    }
}

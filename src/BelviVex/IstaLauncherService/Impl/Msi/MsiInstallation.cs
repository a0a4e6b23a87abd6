using System;

using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Msi
{
    /// <summary>
    /// Provides high-level (abstracted, managed) means for executing MSI installations.
    /// </summary>
    internal class MsiInstallation
    {
        /// <summary>
        /// Raised when the action description text changes during the current installation.
        /// </summary>
        public event EventHandler<MsiActionTextEventArgs> ActionTextChanged
        {
            add
            {
                lock (threadLock)
                {
                    MsiContext.ActionTextChanged += value;
                }
            }
            remove
            {
                lock (threadLock)
                {
                    MsiContext.ActionTextChanged -= value;
                }
            }
        }

        /// <summary>
        /// Raised when the progress value of the current installation has changed.
        /// </summary>
        public event EventHandler<MsiProgressEventArgs> ProgressChanged
        {
            add
            {
                lock (threadLock)
                {
                    MsiContext.ProgressChanged += value;
                }
            }
            remove
            {
                lock (threadLock)
                {
                    MsiContext.ProgressChanged -= value;
                }
            }
        }

        /// <summary>
        /// Performs an MSI or MSP package install or update with the specified command line switches.
        /// </summary>
        /// <param name="packagePath">A path to a MSI package file (ends with '.msi') or MSP patch file (ends with '.msp').</param>
        /// <param name="logFile">A path to the log file.</param>
        /// <param name="commandLine">Command line switches as appended to the local 'msiexec.exe' invocation.</param>
        /// <param name="isMsp">True if the <paramref name="packagePath"/> points to a MSP file.</param>
        /// <returns>A Tuple with the first item being the Return Code and the second one being e.g. either a productcode or an error message.</returns>
        public Tuple<uint, string> Perform(string packagePath, string logFile, string commandLine, bool isMsp = false)
        {
            string installResult;
            lock (threadLock)
            {
                MsiContext.Clear();

                TricLogger.Debug("MsiInstallation.Perform",
                                "packagePath:'{0}', logfile:'{1}', commandLine: '{2}'",
                                new object[] { packagePath, logFile, commandLine });

                // DOC: https://msdn.microsoft.com/en-us/library/windows/desktop/aa369494.aspx
                uint rcLogging = Msi.MsiEnableLog(
                    Msi.InstallLogMode.PROPERTYDUMP | // Additional log file states and options
                    Msi.InstallLogMode.VERBOSE,       // Verbose logging mode
                    logFile, // Name of the log file
                    Msi.InstallLogAttributes.NONE       // Behaviour of the log file
                );
                TricLogger.Debug("MsiInstallation.Perform",
                                "MsiEnableLog('{0}')) : {1}",
                                new object[] { logFile, rcLogging });

                // DOC: https://msdn.microsoft.com/en-us/library/windows/desktop/aa369486.aspx
                IntPtr pvreserved = IntPtr.Zero;
                Msi.MsiSetInternalUI(
                    Msi.InstallUiLevel.NONE,       // Level of user interface to used for the installations in this process.
                    ref pvreserved                    // Reserved, must be zero.
                );

                // DOC: https://msdn.microsoft.com/en-us/library/windows/desktop/aa369487.aspx
                IntPtr pvContext = IntPtr.Zero;
                uint lRC = 1603; // ERROR_INSTALL_FAILURE

                Msi.InstallUiHandler uiCallback =
                    Msi.MsiSetExternalUI(
                    MsiInstallation.UIHandler,       // Callback function that is called allowing progress during installation.
                    Msi.InstallLogMode.FATALEXIT |  // Sets log file modes
                    Msi.InstallLogMode.ERROR |
                    Msi.InstallLogMode.WARNING |
                    Msi.InstallLogMode.ACTIONSTART |
                    Msi.InstallLogMode.ACTIONDATA |
                    Msi.InstallLogMode.PROPERTYDUMP |
                    Msi.InstallLogMode.INSTALLEND,
                    pvContext                        // Context passed to the callback function
                );
                TricLogger.Debug("MsiInstallation.MsiSetExternalUI",
                                "Result: {0}",
                                new object[] { uiCallback });

                try
                {
                    if (isMsp)
                    {
                        TricLogger.Debug("MsiInstallation.MsiApplyPatch", "begin");
                        lRC = Msi.MsiApplyPatch(
                            packagePath,    // Path to msp
                            null,           // Reserved for future use.
                            Msi.INSTALLTYPE.INSTALLTYPE_DEFAULT,  // Indicates an update to the product database.
                            commandLine     // Assigns Command Line Properties
                        );
                        TricLogger.Debug("MsiInstallation.MsiApplyPatch", "end. Result: {0}",
                                        new object[] { lRC });
                    }
                    else
                    {
                        TricLogger.Debug("MsiInstallation.MsiInstallProduct", "begin");
                        lRC = Msi.MsiInstallProduct(
                            packagePath,     // Path to msi
                            commandLine      // Assigns Command Line Properties
                            );
                        TricLogger.Debug("MsiInstallation.MsiInstallProduct", "end. Result: {0}",
                                        new object[] { lRC });
                    }
                }
                catch (Exception ex)
                {
                    TricLogger.ErrorException("MsiInstallation.Perform", ex);
                }
                finally
                {
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa370561.aspx
                    Msi.MsiSetExternalUI(
                        uiCallback,  // Callback function to be set back.
                        0,           // No message is sent.
                        IntPtr.Zero  // No context is passed.
                    );
                    installResult = MsiContext.ErrorMessage;
                }
                return new Tuple<uint, string>(lRC, installResult);
            }
        }
        public MsiInstallation()
        {
        }
        #region fields
        /// <summary>
        /// UI Handler instance.
        /// </summary>
        private static readonly Msi.InstallUiHandler UIHandler = new Msi.InstallUiHandler(MsiContext.InstallationUiHandler);

        /// <summary>
        /// Thread lock for cocurrency safety.
        /// </summary>
        private readonly object threadLock = new object();
        #endregion
    }

    /// <summary>
    /// EventArgs to be used with the <see cref="MsiInstallation.ProgressChanged"/> event.
    /// </summary>
    internal class MsiProgressEventArgs : EventArgs
    {
        #region constructors
        /// <summary>
        /// Initialises a new instance of the <see cref="MsiProgressEventArgs"/> class.
        /// </summary>
        /// <param name="progress">The progress value.</param>
        internal MsiProgressEventArgs(Double progress)
        {
            this.Progress = progress;
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets the progress value.
        /// </summary>
        public Double Progress
        {
            get;
            private set;
        }
        #endregion
    }
}

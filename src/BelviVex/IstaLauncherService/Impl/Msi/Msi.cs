/*
 * P/Invoke declarations for the Windows Installer API, used to install products, apply patches,
 * run actions on opened packages, read records, set properties and control logging and UI. A
 * handle from MsiOpenPackage must be released with MsiCloseHandle once MsiDoAction, MsiSetProperty
 * and MsiFormatRecord calls on it are done.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Msi
{
    internal static class Msi
    {
        /// <summary>
        /// 0x1F000000 keeps only the message-type bits of the iMessageType a UI handler receives.
        /// The low bits carry button and icon flags. For example, 0x02000030 masked gives
        /// 0x02000000, which is InstallMessage.WARNING.
        /// </summary>
        public const int InstallMessageMask = 520093696;
        /// <summary>
        /// int.MinValue is what MsiRecordGetInteger returns for a null or non-integer field, so
        /// test results against this value.
        /// </summary>
        public const int MsiNullInteger = -2147483648;

        /// <summary>
        /// Returns a Windows error code: 0 on success, otherwise a code that can be compared with
        /// Error after a cast.
        /// </summary>
        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern UInt32 MsiInstallProduct(string szPackagePath, string szCommandLine);

        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern uint MsiEnableLog(InstallLogMode dwLogMode, string szLogFile, InstallLogAttributes dwLogAttributes);

        [DllImport("Msi")]
        public static extern Error MsiCloseHandle(IntPtr hAny);


        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern Error MsiDoAction(IntPtr hInstall, string szAction);

        /// <summary>
        /// The buffer length is passed in and out. If the buffer is too small, the call returns
        /// MORE_DATA and sets the length to the size needed, without the terminating null. Allocate
        /// one more and call again. MsiRecordGetString follows the same pattern.
        /// </summary>
        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern Error MsiFormatRecord(IntPtr hInstall, IntPtr hRecord, StringBuilder szResultBuf, ref uint pcchResultBuf);

        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern Error MsiOpenPackage(string szPackagePath, out IntPtr hProduct);

        [DllImport("Msi")]
        public static extern uint MsiRecordGetFieldCount(IntPtr hRecord);

        [DllImport("Msi")]
        public static extern int MsiRecordGetInteger(IntPtr hRecord, uint iField);

        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern Error MsiRecordGetString(IntPtr hRecord, uint iField, StringBuilder szValueBuf, ref uint pcchValueBuf);

        /// <summary>
        /// The delegate passed here is stored by native code. A managed reference to it must be
        /// kept for as long as it is installed, or the garbage collector may free it. The return
        /// value is the previous handler.
        /// </summary>
        [DllImport("Msi")]
        public static extern InstallUiHandler MsiSetExternalUI(InstallUiHandler puiHandler, InstallLogMode dwMessageFilter, IntPtr pvContext);

        [DllImport("Msi")]
        public static extern Error MsiSetExternalUIRecord(InstallUiHandlerRecord puiHandler, InstallLogMode dwMessageFilter, IntPtr pvContext, out InstallUiHandlerRecord ppuiPrevHandler);

        /// <summary>
        /// Returns the previous UI level. phWnd supplies an owner window and receives the previous
        /// one.
        /// </summary>
        [DllImport("Msi")]
        public static extern InstallUiLevel MsiSetInternalUI(InstallUiLevel dwUILevel, ref IntPtr phWnd);

        [DllImport("Msi", CharSet = CharSet.Unicode)]
        public static extern Error MsiSetProperty(IntPtr hInstall, string szName, string szValue);
        
        /// <summary>
        /// No CharSet is set, so strings marshal as ANSI. SetLastError lets
        /// Marshal.GetLastWin32Error be read after the call.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        public static extern uint MsiApplyPatch(string patchPackage, string installPackage, INSTALLTYPE installType, string commandLine);

        /// <summary>
        /// Values are standard Windows error codes returned by the MSI functions.
        /// </summary>
        public enum Error
        {
            SUCCESS = 0,
            FILE_NOT_FOUND = 2,
            PATH_NOT_FOUND = 3,
            INVALID_HANDLE = 6,
            INVALID_DATA = 13,
            INVALID_PARAMETER = 87,
            CALL_NOT_IMPLEMENTED = 120,
            MORE_DATA = 234,
            INSTALL_USEREXIT = 1602,
            INSTALL_FAILURE = 1603,
            INSTALL_SUSPEND = 1604,
            INVALID_HANDLE_STATE = 1609,
            BAD_CONFIGURATION = 1610,
            INSTALL_ALREADY_RUNNING = 1618,
            INSTALL_PACKAGE_OPEN_FAILED = 1619,
            FUNCTION_NOT_CALLED = 1626,
            FUNCTION_FAILED = 1627,
            INSTALL_REMOTE_PROHIBITED = 1645,
        }
        
        public enum INSTALLTYPE
        {
            INSTALLTYPE_DEFAULT = 0,
            INSTALLTYPE_NETWORK_IMAGE = 1,
            INSTALLTYPE_SINGLE_INSTANCE = 2,
        }

        /// <summary>
        /// Both attributes can be combined with OR.
        /// </summary>
        public enum InstallLogAttributes
        {
            NONE = 0,
            APPEND = 1,
            FLUSHEACHLINE = 2,
        }

        
        /// <summary>
        /// Each bit n enables message type n of InstallMessage. For example, WARNING is 0x02000000,
        /// which shifts right by 24 to type 2 and gives the filter bit 1 &lt;&lt; 2. Several names
        /// share a bit, because log modes and UI message filters reuse the same positions.
        /// </summary>
        [Flags]
        public enum InstallLogMode
        {
            FATALEXIT = 1 << 0,
            ERROR = 1 << 1,
            WARNING = 1 << 2,
            USER = 1 << 3,
            INFO = 1 << 4,
            RESOLVESOURCE = 1 << 6,
            OUTOFDISKSPACE = 1 << 7,
            ACTIONSTART = 1 << 8,
            ACTIONDATA = 1 << 9,
            COMMONDATA = 1 << 11,
            PROPERTYDUMP = 1 << 10,
            VERBOSE = 1 << 12,
            EXTRADEBUG = 1 << 13,
            LOGONLYONERROR = 1 << 14,

            /// <summary>
            /// Same bits as PROPERTYDUMP, VERBOSE, EXTRADEBUG and LOGONLYONERROR. ToString and
            /// switch statements cannot tell these pairs apart.
            /// </summary>
            PROGRESS = 1 << 10,
            INITIALIZE = 1 << 12,
            TERMINATE = 1 << 13,
            SHOWDIALOG = 1 << 14,

            FILESINUSE = 1 << 5,
            RMFILESINUSE = 1 << 25,
            INSTALLSTART = 1 << 26,
            INSTALLEND = 1 << 27
        }

        /// <summary>
        /// Message types in bits 24 to 28, as masked by InstallMessageMask.
        /// </summary>
        public enum InstallMessage
        {
            FATALEXIT = 0x00000000,
            ERROR = 0x01000000,
            WARNING = 0x02000000,
            USER = 0x03000000,
            INFO = 0x04000000,
            FILESINUSE = 0x05000000,
            RESOLVESOURCE = 0x06000000,
            OUTOFDISKSPACE = 0x07000000,
            ACTIONSTART = 0x08000000,
            ACTIONDATA = 0x09000000,
            PROGRESS = 0x0A000000,
            COMMONDATA = 0x0B000000,
            INITIALIZE = 0x0C000000,
            TERMINATE = 0x0D000000,
            SHOWDIALOG = 0x0E000000,

            RMFILESINUSE = 25 << 24,
            INSTALLSTART = 26 << 24,
            INSTALLEND = 27 << 24
        }

        /// <summary>
        /// A handler returns 0 to let Windows Installer handle the message itself, -1 for an error,
        /// or a dialog result such as IDOK.
        /// </summary>
        public delegate int InstallUiHandler(IntPtr pvContext, uint iMessageType, string szMessage);
        public delegate int InstallUiHandlerRecord(IntPtr pvContext, uint iMessageType, IntPtr hRecord);

        /// <summary>
        /// The values up to FULL are levels. The values from 0x20 upward are modifiers OR'd onto a
        /// level, although the enum is not marked Flags.
        /// </summary>
        public enum InstallUiLevel
        {
            NOCHANGE = 0,
            DEFAULT = 1,
            NONE = 2,
            BASIC = 3,
            REDUCED = 4,
            FULL = 5,
            ENDDIALOG = 0x80,
            PROGRESSONLY = 0x40,
            HIDECANCEL = 0x20,
            SOURCERESONLY = 0x100,
            UACONLY = 0x200,
        }
    }
}

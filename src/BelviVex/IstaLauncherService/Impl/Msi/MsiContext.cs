/*
 * Turns Windows Installer UI messages, passed one at a time to InstallationUiHandler, into
 * action-text and progress events and a collected error text. All state lives in static fields, so
 * it is shared by every caller in the process and persists between installations until Clear is
 * called. Clear belongs before each installation, so that counters and errors from a previous run
 * don't carry over. PROGRESS messages are parsed into four numbers that set or move a tick
 * counter, and ACTIONDATA messages advance it by a configured step. Each change raises
 * ProgressChanged with current divided by total, and ErrorMessage reads the gathered errors back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Msi
{
    internal static class MsiContext
    {
        #region Fields

        /// <summary>
        /// Collects FATALEXIT and ERROR texts in arrival order until Clear is called; ErrorMessage
        /// joins them with newlines, which gives an empty string when none arrived.
        /// </summary>
        private static readonly IList<string> ErrorMsgs = new List<string>();

        /// <summary>
        /// Tick counters in installer units: the step added per ACTIONDATA message (0 disables it),
        /// the ticks done so far, and the expected total that the ticks done are divided by.
        /// </summary>
        private static int progressTicksActionData;
        private static int progressTicksCurrent;
        private static int progressTicksTotal;

        #endregion Fields

        #region Events

        internal static event EventHandler<MsiActionTextEventArgs> ActionTextChanged;

        internal static event EventHandler<MsiProgressEventArgs> ProgressChanged;

        #endregion Events

        #region Properties

        public static string ErrorMessage
        {
            get { return ErrorMsgs != null ? string.Join("\n", ErrorMsgs) : null; }
        }

        #endregion Properties

        #region Methods

        public static void Clear()
        {
            progressTicksActionData = 0;
            progressTicksCurrent = 0;
            progressTicksTotal = 0;
            ErrorMsgs.Clear();
        }

        /// <summary>
        /// Handles one installer message. Returns -1 when processing throws, for example on a
        /// progress value too large for int.Parse, and 0 otherwise, including for null messages and
        /// for types not listed below.
        /// </summary>
        public static int InstallationUiHandler(IntPtr pvcontext, uint iMessageType, string message)
        {
            try
            {
                if (null == message)
                {
                    return 0;
                }

                // The mask keeps only the message-type bits of the value, so flags combined into
                // the other bits don't prevent a match.
                Msi.InstallMessage messageType = (Msi.InstallMessage)(0x1F000000u & iMessageType);

                switch (messageType)
                {
                    case Msi.InstallMessage.FATALEXIT:
                    case Msi.InstallMessage.ERROR:
                        TricLogger.Info("MsiContext.InstallationUiHandler", "Type: {0} - Message: {1}", messageType, message);
                        var errorMsg = message;
                        ErrorMsgs.Add(errorMsg);
                        break;

                    case Msi.InstallMessage.ACTIONSTART:

                        /*
                         * The installer is about to execute a major part of the installation progress.
                         */
                        var idxActionStart = message.LastIndexOf(".", StringComparison.Ordinal) + 1;
                        // Passes on only the text after the last period: 'Action: InstallFiles.
                        // Copying new files' yields 'Copying new files'. With no period the index
                        // is 0, and with a trailing period it equals the length; both cases fall
                        // back to the whole message, trimmed.
                        OnActionTextChanged((idxActionStart > 0) && (idxActionStart < message.Length) ? message.Substring(idxActionStart).Trim() : message.Trim());
                        break;

                    case Msi.InstallMessage.ACTIONDATA:
                        // ACTIONDATA only counts once a subtype-1 PROGRESS message has enabled
                        // per-action ticks; otherwise it leaves progress unchanged.
                        if (progressTicksActionData > 0)
                        {
                            progressTicksCurrent += progressTicksActionData;
                            UpdateProgress();
                        }

                        break;

                    case Msi.InstallMessage.PROGRESS:
                        // A message with fewer than four numbers leaves the remaining fields at 0,
                        // so one without any number is read as subtype 0 and resets the total to
                        // 0. A fifth number gives null, which UpdateProgressSettings ignores. The
                        // event is raised either way.
                        int[] fields = ParseProgressString(message);
                        UpdateProgressSettings(fields);
                        UpdateProgress();
                        break;

                    case Msi.InstallMessage.INSTALLEND:

                        /*
                         * The Windows Installer Service performs the last steps of the installation.
                         */
                        UpdateProgress(1.00);
                        break;
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into -1 rather than being thrown back into the
                // installer's callback.
                TricLogger.WarningException("MsiContext.InstallationUiHandler", ex);
                return -1;
            }
        }

        private static void OnActionTextChanged(string actionText)
        {
            // The length is used only for the debug log; a null text is logged with length 0 and
            // still passed on.
            int actionTextLength = string.IsNullOrEmpty(actionText) ? 0 : actionText.Length;
            TricLogger.Debug("MsiContext.OnActionTextChanged", "ActionText: {0} ({1})", actionText, actionTextLength);
            // The events are static, so the sender is null; handlers run synchronously on the
            // thread that delivered the message.
            ActionTextChanged?.Invoke(null, new MsiActionTextEventArgs(actionText));
        }

        private static void OnProgressChanged(double progress)
        {
            ProgressChanged?.Invoke(null, new MsiProgressEventArgs(progress));
        }

        /// <summary>
        /// Reads up to four 'n: value' pairs in order, so '1: 0 2: 1500 3: 0 4: 1' gives [0, 1500,
        /// 0, 1]. Only the number after each colon is kept, and the field numbers themselves are
        /// not checked. A fifth pair makes the method return null.
        /// </summary>
        private static int[] ParseProgressString(string input)
        {
            var fields = new int[4];
            MatchCollection matches = Regex.Matches(input, "\\d+:\\s+(\\d+)");
            var idx = 0;
            foreach (Match match in matches)
            {
                if (idx > 3)
                {
                    return null;
                }

                fields[idx++] = int.Parse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }

            return fields;
        }

        /// <summary>
        /// An explicit value is passed through unchanged. Otherwise the ratio current/total is
        /// used, which is 0 while no total is known and is capped at 1. Example: total 1500 and
        /// current 375 give 0.25.
        /// </summary>
        private static void UpdateProgress(double? progressValue = null)
        {
            if (progressValue != null)
            {
                OnProgressChanged(progressValue.Value);
            }
            else
            {
                double progress = (progressTicksTotal > 0) ? ((double)progressTicksCurrent / progressTicksTotal) : 0;

                if (progress > 1.00)
                {
                    progress = 1.00;
                }

                OnProgressChanged(progress);
            }
        }

        /// <summary>
        /// Applies one parsed PROGRESS message. Input that is null or shorter than four fields is
        /// ignored, and subtypes other than 0 to 3 change nothing.
        /// </summary>
        private static void UpdateProgressSettings(int[] fields)
        {
            if ((null == fields) || (fields.Length < 4))
            {
                return;
            }

            int messageSubType = fields[0];
            int data1 = fields[1];
            int data2 = fields[2];

            switch (messageSubType)
            {
                case 0:     // data1 := total number of progress ticks, data2 = 0 or 1 if backwards
                    progressTicksTotal = data1;
                    // A new total also restarts the count, so progress drops back to 0.
                    progressTicksCurrent = 0;
                    break;

                case 1:     // data1 := number of ticks for each action data message
                    // Per-action ticks apply only when data2 is positive: [1, 24, 1, 0] sets 24
                    // ticks per ACTIONDATA message, and [1, 24, 0, 0] turns the step off.
                    progressTicksActionData = (data2 > 0) ? data1 : 0;
                    break;

                case 2:     // data1 := number of ticks moved forward
                    int forward = data1;
                    progressTicksCurrent += forward;
                    break;

                case 3:     // data1 := total number of progress ticks moved (again)
                    int newAmount = data1;
                    progressTicksTotal += newAmount;
                    break;
            }
        }

        #endregion Methods
    }
}

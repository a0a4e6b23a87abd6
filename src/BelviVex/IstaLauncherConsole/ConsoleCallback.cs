using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Interfaces;

namespace IXVIVAN.BelviVex.IstaLauncherConsole
{
    /// <summary>
    /// The console's part of the installation process: decisions are asked on the console (y/n),
    /// progress, states and notifications are printed, and modal waits block until their task ends.
    /// </summary>
    public class ConsoleCallback : IInstallationProcessCallback
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ConsoleCallback(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        /// <summary>
        /// Set when an installation or uninstallation session has ended.
        /// </summary>
        public ManualResetEvent SessionCompleted { get; } = new ManualResetEvent(false);

        public Tuple<string, string> RequestUserCredentialsForSharedStorage()
        {
            var user = Ask("Shared storage user");
            // An empty name, or end of input, cancels: null is returned and no password is asked.
            return string.IsNullOrEmpty(user) ? null : new Tuple<string, string>(user, Ask("Shared storage password"));
        }

        public bool GetUserDecisionAboutInstallingNewSoftware(IIstaSoftwareInfo targetIstaSoftware)
        {
            return Confirm("New software: " + targetIstaSoftware + ". Install it?");
        }

        public bool GetUserDecisionAboutUninstallingIsta()
        {
            return Confirm("The installed ISTA must be uninstalled first. Uninstall it?");
        }

        public void NotifyUserAboutExceptionOccurred(AggregateException aggregateException)
        {
            // Flatten unwraps nested aggregates, so each inner fault is printed on its own line.
            foreach (var exception in aggregateException.Flatten().InnerExceptions)
            {
                Print("Error: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        public void NotifyUserAboutInstallationUpdateProcessCompleted(IIstaInstallationSession session)
        {
            if (session != null)
            {
                Print("Session completed ({0} - {1}):", session.StartDate, session.EndDate);
                foreach (var task in session.Tasks)
                {
                    Print("  {0} {1}: {2}", task.Action, task.Package?.PackageName, task.State);
                }
            }

            // This is set even when the session is null, so a caller blocked in WaitForSession is
            // always released.
            SessionCompleted.Set();
        }

        public void NotifyUserAboutSystemReboot(bool restart = true)
        {
            Print("A system reboot is required to complete the installation.");
        }

        public bool NotifyUserAboutIstaLauncherUpdate()
        {
            return Confirm("A new ISTA launcher is available. Install it now?");
        }

        public void NotifyUserAboutNewSoftware(bool isNewIstaLauncherAvailable, bool isNewIstaSoftwareAvailable)
        {
            Print("New software available - launcher: {0}, ISTA: {1}", isNewIstaLauncherAvailable, isNewIstaSoftwareAvailable);
        }

        public bool NotifyUserAboutRunningIstaInstance()
        {
            return Confirm("ISTA is running. Close it and continue?");
        }

        public void NotifyUserAboutSoftwareIsUpToDate()
        {
            Print("The software is up to date.");
        }

        public bool ContinueAfterErrorAccessingFile(string filePath)
        {
            return Confirm("The file '" + filePath + "' cannot be accessed. Retry?");
        }

        public void ShowModalProgressDialogUntilTaskTermination(Task task, string titleLocalizationKey = null)
        {
            // This waits on the task's wait handle rather than calling Wait, so a faulted or
            // cancelled task ends the wait without throwing here.
            Print("{0} ...", titleLocalizationKey ?? "Please wait");
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
        }

        public void ShowModalProgressDialogUntilTaskTermination(IIstaInstallationTask task, string titleLocalizationKey)
        {
            Print("{0}: {1} {2} ...", titleLocalizationKey, task.Action, task.Package?.PackageName);
            task.ContinueWith(state => { }).Wait();
        }

        public void NotifyUserAboutNewUpdateInstallation()
        {
            Print("A new update is being installed.");
        }

        public void NotifyUserAboutRemovedSwiData()
        {
            Print("The programming data were removed.");
        }

        public void NotifyUserAboutErroWhileRemovingSwiData()
        {
            Print("Error: the programming data could not be removed.");
        }

        public void NotifyUserAboutObsoletePackages(IEnumerable<string> obsoletePackageNames)
        {
            Print("Obsolete packages to remove: {0}", string.Join(", ", obsoletePackageNames));
        }

        public void NotifyUserAboutUnsupportedDevice(Dictionary<InsufficientSystemRequirement, int[]> insufficientReq, bool isSdp = false)
        {
            Print("This device does not meet the system requirements: {0}", Describe(insufficientReq));
        }

        public void NotifyUserAboutUnsupportedDeviceForISTA4(Dictionary<InsufficientSystemRequirement, int[]> insufficientReq)
        {
            NotifyUserAboutUnsupportedDevice(insufficientReq);
        }

        public bool? NotifyUserAboutBetaTestParticipation()
        {
            // The bool converts to bool?, so this never returns null; no answer counts as false.
            return Confirm("Take part in the beta test?");
        }

        public void NotifyUserAboutUnsupportedDowngrade(string actualInstallation, string availableInstallation)
        {
            Print("Downgrade from {0} to {1} is not supported.", actualInstallation, availableInstallation);
        }

        public void NotifyUserAboutInconsistentSwiData(List<string> swiDataPackageNames)
        {
            Print("Inconsistent programming data: {0}", string.Join(", ", swiDataPackageNames));
        }

        public void NotifyUserAboutRunningMsiInstallation()
        {
            Print("Another installation is running; the update continues after it.");
        }

        public void NotifyUserAboutSleepModeInCaseOfAutomaticUpdate()
        {
            Print("Leave the computer switched on at the scheduled update time.");
        }

        public PackageTypeBase? NotifyUserAboutDifferentProgrammingDataVersions(IDictionary<PackageTypeBase, List<IIstaPackage>> swiDataPackages, PackageTypeBase? packageType)
        {
            // The keys are copied once so the printed numbers and the chosen index refer to the
            // same order.
            var types = swiDataPackages.Keys.ToList();
            for (var index = 0; index < types.Count; index++)
            {
                Print("  {0}: {1} {2}", index + 1, types[index], string.Join(", ", swiDataPackages[types[index]].Select(package => package.Version)));
            }

            int choice;
            // The answer is 1-based as printed, so 2 picks types[1]. A non-number, an out-of-range
            // number, empty input or end of input (TryParse of null) returns null.
            return int.TryParse(Ask("Programming data to install (number, empty to cancel)"), out choice) && choice >= 1 && choice <= types.Count
                ? types[choice - 1]
                : (PackageTypeBase?)null;
        }

        private static string Describe(Dictionary<InsufficientSystemRequirement, int[]> requirements)
        {
            return string.Join(", ", requirements.Select(entry => entry.Key + " " + string.Join("/", entry.Value)));
        }

        private bool Confirm(string question)
        {
            // Only y or Y, after trimming, accepts. Empty input, any other word or end of input
            // counts as no.
            return string.Equals(Ask(question + " [y/n]"), "y", StringComparison.OrdinalIgnoreCase);
        }

        private string Ask(string question)
        {
            // The lock, shared with Print, keeps a question and its answer together when callbacks
            // arrive from several threads.
            lock (output)
            {
                output.Write(question + ": ");
                output.Flush();
                var answer = input.ReadLine()?.Trim();
                // The answer is echoed when it did not come from an interactive console, so a
                // transcript shows it. At a terminal the typed answer is already visible.
                if (!ReferenceEquals(input, Console.In) || Console.IsInputRedirected)
                {
                    output.WriteLine(answer);
                }

                return answer;
            }
        }

        internal void Print(string format, params object[] args)
        {
            lock (output)
            {
                output.WriteLine(format, args);
                output.Flush();
            }
        }
    }
}

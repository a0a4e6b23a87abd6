using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using IXVIVAN.BelviVex.IstaLauncherCore.Classes;
using IXVIVAN.BelviVex.IstaLauncherCore.Interfaces;
using IXVIVAN.BelviVex.TricPackaging.Classes;

namespace IXVIVAN.BelviVex.IstaLauncherConsole
{
    /// <summary>
    /// The launcher's console front end: one verb per job of the installation service.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "Usage: IstaLauncher <verb> [options]\n" +
            "  install [--repair] [--swi] [--version V] [--silent] [--launcher]   install, update or repair ISTA\n" +
            "  check                          check for updates\n" +
            "  versions                       list installable versions\n" +
            "  uninstall                      uninstall ISTA\n" +
            "  remove-swi                     remove the programming (SWI) data\n" +
            "  remove-inline                  remove the inline (ExecutionBreak) data\n" +
            "  beta on|off                    take part in the beta test or leave it\n" +
            "  register-url URL               reserve a URL for the launcher\n" +
            "  schedule [--days Monday,Friday] [--time HH:MM] [--auto on|off]   scheduled update settings\n" +
            "  resident                       stay open: update checks, scheduler and the external update service";

        public static int Main(string[] args)
        {
            return Run(args, Console.In, Console.Out);
        }

        /// <summary>
        /// Taking the streams as parameters lets the front end run without a console. Exit codes: 0
        /// success, 1 failed or missing session, 2 usage error, otherwise the service's result
        /// code.
        /// </summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            var verb = args.FirstOrDefault();
            var callback = new ConsoleCallback(input, output);
            // The service is disposed after every verb, including resident once Ctrl+C has stopped
            // it.
            using (var service = new IstaLauncherObjFactory().CreateInstallationService(callback))
            {
                switch (verb)
                {
                    case "install":
                        return Install(service, callback, args);
                    case "check":
                        // The check only reports the result; no session is waited for.
                        return Report(callback, service.StartInstallationUpdateProcess(silentMode: true, onlyCheckForUpdates: true));
                    case "versions":
                        var versions = service.GetInstallableSoftwareList().ToList();
                        callback.Print(versions.Any() ? "Installable versions: " + string.Join(", ", versions) : "No other version is installable.");
                        return 0;
                    case "uninstall":
                        service.UninstallIsta();
                        return WaitForSession(service, callback);
                    case "remove-swi":
                        service.RemoveSwiData();
                        return 0;
                    case "remove-inline":
                        service.RemoveInlineData();
                        callback.Print("The inline data were removed.");
                        return 0;
                    case "beta":
                        // The second argument must be exactly on or off; anything else, or
                        // nothing, is a usage error.
                        if (args.ElementAtOrDefault(1) != "on" && args.ElementAtOrDefault(1) != "off")
                        {
                            return UsageError(output);
                        }

                        // The setting is bound like a window's check box: its property is set.
                        service.BetaTestSettings.GetType().GetProperty(nameof(IBetaTestSettings.IsSelected)).SetValue(service.BetaTestSettings, args.ElementAtOrDefault(1) == "on");
                        // The property is read back, so the printed state is what the settings
                        // hold after the set.
                        callback.Print("Beta test: {0}", service.BetaTestSettings.IsSelected ? "on" : "off");
                        return 0;
                    case "register-url":
                        if (args.Length < 2)
                        {
                            return UsageError(output);
                        }

                        service.RegisterURL(args[1]);
                        callback.Print("URL reserved: {0}", args[1]);
                        return 0;
                    case "schedule":
                        return Schedule(service, callback, args, output);
                    case "resident":
                        return Resident(service, callback);
                    default:
                        return UsageError(output);
                }
            }
        }

        private static int UsageError(TextWriter output)
        {
            output.WriteLine(Usage);
            // Exit code 2 keeps a usage error apart from a failed run, which returns 1.
            return 2;
        }

        private static int Install(IIstaInstallationService service, ConsoleCallback callback, string[] args)
        {
            // A --version with no following value counts as absent, and null is passed as the
            // version.
            var version = Option(args, "--version");
            var result = service.StartInstallationUpdateProcess(
                silentMode: args.Contains("--silent"),
                repairMode: args.Contains("--repair"),
                checkForIstaLauncherUpdates: args.Contains("--launcher"),
                installSwiData: args.Contains("--swi"),
                versionToInstall: version == null ? null : new IstaVersion(version));
            Report(callback, result);
            // When Item1 is true, the session's outcome gives the exit code; otherwise Item2 is
            // returned as is.
            return result.Item1 ? WaitForSession(service, callback) : result.Item2;
        }

        private static int Report(ConsoleCallback callback, Tuple<bool, int> result)
        {
            callback.Print("Result: {0}, code {1}", result.Item1, result.Item2);
            return result.Item2;
        }

        /// <summary>
        /// Prints the session's progress until it has ended.
        /// </summary>
        private static int WaitForSession(IIstaInstallationService service, ConsoleCallback callback)
        {
            var session = service.IstaInstallationSession;
            // With no session there is nothing to wait for, so this fails at once.
            if (session == null)
            {
                return 1;
            }

            PropertyChangedEventHandler onChanged = (sender, eventArgs) =>
            {
                if (eventArgs.PropertyName == nameof(IIstaInstallationSession.CurrentTask) && session.CurrentTask != null)
                {
                    callback.Print("{0} {1} ({2:P0})", session.CurrentTask.Action, session.CurrentTask.Package?.PackageName, session.Progress);
                }
            };
            session.PropertyChanged += onChanged;
            // There is no timeout: only NotifyUserAboutInstallationUpdateProcessCompleted sets
            // this event, and the wait lasts until it does.
            callback.SessionCompleted.WaitOne();
            // The handler is detached so the session no longer calls into this console.
            session.PropertyChanged -= onChanged;
            // All over an empty task list is true, so a session without tasks counts as success.
            return session.Tasks.All(task => task.State == IstaLauncher.Contract.InstallationTaskState.Done) ? 0 : 1;
        }

        private static int Schedule(IIstaInstallationService service, ConsoleCallback callback, string[] args, TextWriter output)
        {
            var days = Option(args, "--days");
            var selected = new List<DayOfWeek>();
            // Without --days nothing is parsed, and the saved days are left untouched further
            // down.
            foreach (var name in days?.Split(',') ?? new string[0])
            {
                DayOfWeek day;
                // Enum.TryParse also accepts numbers, so "9" parses. IsDefined rejects anything
                // outside Sunday to Saturday.
                if (!Enum.TryParse(name.Trim(), true, out day) || !Enum.IsDefined(typeof(DayOfWeek), day))
                {
                    return UsageError(output);
                }
                selected.Add(day);
            }

            var time = Option(args, "--time")?.Split(':');
            int hour = 0, minute = 0;
            var auto = Option(args, "--auto");
            // A time needs exactly two numeric parts ("7:30" passes, "7:30:00" fails); the hour
            // and minute ranges are left to SetUpdateTime. A flag with no value, for example
            // --time as the last argument, is a usage error rather than being ignored.
            if ((time != null && (time.Length != 2 || !int.TryParse(time[0], out hour) || !int.TryParse(time[1], out minute)))
                || (auto != null && auto != "on" && auto != "off")
                || new[] { "--days", "--time", "--auto" }.Any(name => args.Contains(name) && Option(args, name) == null))
            {
                return UsageError(output);
            }

            // As the launcher does when it opens: the scheduler starts from the saved settings.
            service.StartUpdateChecker();
            var scheduler = service.UpdateScheduler;
            // This is captured before deactivating, so that without --auto the scheduler ends in
            // its former state.
            var wasActive = scheduler.IsActive;
            // Days and time are only taken while the scheduler is inactive.
            scheduler.Deactivate();
            if (days != null)
            {
                foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
                {
                    // Every day is set or cleared, so the given list replaces the saved days
                    // entirely.
                    if (selected.Contains(day)) scheduler.SetDay(day); else scheduler.ClearDay(day);
                }
            }

            // On a rejected time the scheduler stays deactivated for this run, and nothing is
            // saved.
            if (time != null && !scheduler.SetUpdateTime(hour, minute))
            {
                callback.Print("The update time {0} was not taken.", string.Join(":", time));
                return 1;
            }

            // --auto off leaves the scheduler deactivated.
            if (auto == "on" || (auto == null && wasActive)) scheduler.Activate();

            // Without --auto the saved automatic setting stays as it is.
            service.SaveUpdateSchedulerSettings(doneByUser: auto != null);
            callback.Print("Scheduled update: {0} at {1:D2}:{2:D2}, automatic: {3}", string.Join(",", scheduler.UpdateDays), scheduler.UpdateHour, scheduler.UpdateMinute, scheduler.IsActive);
            return 0;
        }

        /// <summary>
        /// What the front end does while it is open: the cyclic update check, the update
        /// scheduler and the external update service, until Ctrl+C. The console's input stays
        /// free for the questions of the runs they start.
        /// </summary>
        private static int Resident(IIstaInstallationService service, ConsoleCallback callback)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                // Cancelling the termination keeps the process alive, so the host is closed and
                // the service disposed before exit.
                eventArgs.Cancel = true;
                stop.Set();
            };

            service.StartUpdateChecker();
            var host = StartExternalService(service, callback);
            callback.Print("Resident; scheduled update active: {0}. Ctrl+C stops it.", service.UpdateScheduler.IsActive);
            stop.WaitOne();
            // host is null when no port is configured.
            host?.Close();
            return 0;
        }

        /// <summary>
        /// Hosts the external update service on the configured port, whose URL the service
        /// reserves first: a POST to its StartUpdate starts a repair run.
        /// </summary>
        public static WebServiceHost StartExternalService(IIstaInstallationService service, ConsoleCallback callback)
        {
            var port = new IstaLauncherConfiguration().GetUpdateServicePort();
            if (!port.HasValue)
            {
                return null;
            }

            // The reservation uses the + wildcard, so the URL is reserved for every host name,
            // while the host itself listens on localhost.
            service.RegisterURL($"http://+:{port}/");
            var address = new Uri($"http://localhost:{port}/");
            var host = new WebServiceHost(new IstaLauncherServiceExternal(service), address);
            // A host built from a service instance rather than a type must use single instance
            // mode, or opening it fails.
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            host.AddServiceEndpoint(typeof(IIstaLauncherServiceExternal), new WebHttpBinding(), string.Empty);
            host.Open();
            callback.Print("External update service: POST {0}StartUpdate", address);
            return host;
        }

        private static string Option(IList<string> args, string name)
        {
            var index = args.IndexOf(name);
            // A flag given as the last argument has no value, so null is returned.
            return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
        }
    }
}

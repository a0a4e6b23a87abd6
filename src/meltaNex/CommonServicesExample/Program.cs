// Example program for CommonServices: runs the library's jobs on a registered device and prints
// what the backend answered (README: "CommonServices example").
//   CommonServicesExample.exe USER PASSWORD   the jobs; IsAuthorized with this password and a wrong one
//   CommonServicesExample.exe expiry          waits for the library's offline check (1-600 s after start)
namespace IXVIVAN.meltaNex.CommonServicesExample
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using IXVIVAN.meltaNex.CommonServices.Services;

    internal static class Program
    {
        private static CommonService Service => CommonService.Instance;

        private static void Main(string[] args)
        {
            Console.WriteLine("Environment {0} ({1}); last online {2:u}", Service.Environment, Service.EnvironmentUrl, Service.LastTimeOnline);
            if (args.Length == 1 && args[0] == "expiry")
            {
                Expiry();
                return;
            }

            Job("Device registered", () => Service.IsThisDeviceRegistered());
            Job("Package list", () => string.Concat(Service.FindPackageListTyped().DataPackageItems.Select(p => $"\n  {p.Name} {p.Version} {p.FileName} md5={p.CheckSum} size={p.FileSize}")));
            Job("Shared storage path", () => Service.SharedStoragePath);
            Job("Subscribed languages", () => Service.ConfigurationBasic.AboLanguages);
            Job("Usage rights", () =>
            {
                var rights = Service.LoadUsageRightsTyped();
                return $"outlet {rights.Outlet.DistributionPartnerNumber}/{rights.Outlet.OutletNr} '{rights.Outlet.Name}', properties "
                    + string.Join(", ", rights.Outlet.Properties.Select(p => p.Name + "=" + p.Value)) + "; package rights "
                    + string.Join(", ", rights.PackageRights.Select(r => $"{r.PackageName} {r.PackageVersion} until {r.UseEndDate}"));
            });
            Job("Location-based parameter ISTA/SupportHotline", () => Service.GetLocationBasedParameterValue("ISTA", "SupportHotline"));
            Job("Error report upload", () =>
            {
                var report = Path.Combine(Path.GetTempPath(), "errorreport-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".txt");
                File.WriteAllText(report, "Error report of device " + Service.NetworkCredentials.UserName);
                Service.UploadErrorReport(report);
                return "sent " + Path.GetFileName(report);
            });
            if (args.Length == 2)
            {
                Job($"IsAuthorized {args[0]} (right password)", () => Service.IsAuthorized(args[0], new NetworkCredential(string.Empty, args[1]).SecurePassword));
                Job($"IsAuthorized {args[0]} (wrong password)", () => Service.IsAuthorized(args[0], new NetworkCredential(string.Empty, args[1] + "-wrong").SecurePassword));
            }

            Job("Outlet data", () =>
            {
                var outlet = Service.GetOutletDataContext(Service.ClientConfiguration.DistributionPartnerNumber, Service.ClientConfiguration.OutletNr);
                return $"{outlet.DistributionPartnerNumber} '{outlet.Name}', outlet {outlet.OutletNr} '{outlet.OutletName}', {outlet.OutletAddress?.City} {outlet.OutletAddress?.Country}";
            });
            Job("All dealers and outlets", () => string.Concat(Service.GetAllDealersAllOutletsTyped().Select(d =>
                $"\n  {d.DistributionPartnerNumber} '{d.Name}': " + string.Join(", ", d.Outlets.Select(o => o.OutletNr + " " + o.Name)))));
        }

        /// <summary>
        /// CommonServices checks 1-600 s after it starts (then daily) whether the device has been
        /// offline longer than its outlet's MAX_OFFLINE_DAYS, and then wipes its cached data.
        /// </summary>
        private static void Expiry()
        {
            Job("Offline days", () => $"{(DateTime.UtcNow - Service.LastTimeOnline).TotalDays:F1}, outlet allows "
                + Service.LoadUsageRightsTyped().Outlet.Properties.FirstOrDefault(p => p.Name == "MAX_OFFLINE_DAYS")?.Value);
            var end = DateTime.UtcNow.AddSeconds(660);
            while (Service.IsThisDeviceRegistered() && DateTime.UtcNow < end)
            {
                Thread.Sleep(5000);
            }

            Job("Device registered after the offline check", () => Service.IsThisDeviceRegistered());
            Job("Package list after the check", () => Service.FindPackageListTyped().DataPackageItems.Count);
        }

        private static void Job(string name, Func<object> job)
        {
            try
            {
                Console.WriteLine("{0}: {1}", name, job());
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: {1}: {2}", name, e.GetType().Name, e.Message);
            }
        }
    }
}

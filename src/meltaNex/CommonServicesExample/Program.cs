// Example program for CommonServices: runs the library's jobs on a registered device and prints
// what the backend answered (README: "CommonServices example").
//   CommonServicesExample.exe USER PASSWORD   the jobs; IsAuthorized with this password and a wrong one
//   CommonServicesExample.exe expiry          waits for the library's offline check (1-600 s after start)
//   CommonServicesExample.exe bdr URL SESSION USER ORG JWT PFX_FILE   the BDR host's jobs (BDRCommonServices)
namespace IXVIVAN.meltaNex.CommonServicesExample
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;
    using IXVIVAN.meltaNex.CommonServices.Models;
    using IXVIVAN.meltaNex.CommonServices.Services;

    internal static class Program
    {
        private static CommonService Service => CommonService.Instance;

        private static void Main(string[] args)
        {
            if (args.Length == 7 && args[0] == "bdr")
            {
                Bdr(args);
                return;
            }

            Console.WriteLine("Environment {0} ({1}); last online {2:u}", Service.Environment, Service.EnvironmentUrl, Service.LastTimeOnline);
            if (args.Length == 1 && args[0] == "expiry")
            {
                Expiry();
                return;
            }

            Job("Device registered", () => Service.IsThisDeviceRegistered());
            Job("Package list", () => PackageList(Service));
            Job("Shared storage path", () => Service.SharedStoragePath);
            Job("Subscribed languages", () => Service.ConfigurationBasic.AboLanguages);
            Job("Usage rights", () => UsageRights(Service));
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
        /// What a BDR host does: it hands in its session, user, organisation, token and client
        /// certificate (a PFX whose password is the session id), then reads rights, packages and
        /// parameters.
        /// </summary>
        private static void Bdr(string[] args)
        {
            try
            {
                BDRCommonServices.CreateInstance("BDR", args[1], args[2], args[3], args[4], args[5], new Base64Certificate(Convert.ToBase64String(File.ReadAllBytes(args[6]))));
            }
            catch (Exception e)
            {
                Console.WriteLine("CreateInstance: {0}: {1} ({2})", e.GetType().Name, e.Message, e.InnerException?.Message);
                return;
            }

            var service = BDRCommonServices.Instance;
            Job("Device registered", () => service.IsThisDeviceRegistered());
            Job("Usage rights", () => UsageRights(service));
            Job("Package list", () => PackageList(service));
            Job("Location-based parameter ISTA/SupportHotline", () => service.GetLocationBasedParameterValue("ISTA", "SupportHotline"));
        }

        private static string PackageList(BaseCommonServices service)
        {
            return string.Concat(service.FindPackageListTyped().DataPackageItems.Select(p => $"\n  {p.Name} {p.Version} {p.FileName} md5={p.CheckSum} size={p.FileSize}"));
        }

        private static string UsageRights(BaseCommonServices service)
        {
            var rights = service.LoadUsageRightsTyped();
            return $"outlet {rights.Outlet.DistributionPartnerNumber}/{rights.Outlet.OutletNr} '{rights.Outlet.Name}', properties "
                + string.Join(", ", rights.Outlet.Properties.Select(p => p.Name + "=" + p.Value)) + "; package rights "
                + string.Join(", ", rights.PackageRights.Select(r => $"{r.PackageName} {r.PackageVersion} until {r.UseEndDate}"));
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

// Command line of the ISPI Admin Client stand-in (see DeviceRegistration.cs):
//   IXVIVAN_ISPI_meltaNex_Admin_Client.exe SERVER_ADDRESS DEALER OUTLET DEVICE_PASSWORD
// CommonServices keeps its files under the ISPIDATA folder (environment variable) and its registry
// under MONO_REGISTRY_PATH; give every process of the device the same two.
namespace IXVIVAN.Stubs.AdminClient
{
    using System;
    using IXVIVAN.meltaNex.CommonServices.Services;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: IXVIVAN_ISPI_meltaNex_Admin_Client.exe SERVER_ADDRESS DEALER OUTLET DEVICE_PASSWORD");
                return 2;
            }

            DeviceRegistration.Register(args[0], args[1], args[2], args[3]);
            var commonService = CommonService.Instance;
            Console.WriteLine("Device {0} registered: {1}; dealer {2}, outlet {3}; server {4}; shared storage {5}",
                commonService.ClientConfiguration.ClientId, commonService.IsThisDeviceRegistered(), commonService.ClientConfiguration.DistributionPartnerNumber,
                commonService.ClientConfiguration.OutletNr, args[0], commonService.SharedStoragePath);
            return 0;
        }
    }
}

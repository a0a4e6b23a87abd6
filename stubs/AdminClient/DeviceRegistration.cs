// Stand-in for the ISPI Admin Client ("IXVIVAN_ISPI_meltaNex_Admin_Client"), the separate program
// that registers this device for CommonServices. Through CommonServices' own code it writes the
// encrypted ClientConfiguration (environment pointing at the backend, selected through the
// ISPIAdminConfiguration setter the real program uses), the device password, the dealer and outlet
// (Outlet.xml), and the registry values the library reads; then it loads the outlet's usage rights
// from the backend, which checks the device's credentials.
namespace IXVIVAN.Stubs.AdminClient
{
    using System;
    using System.Collections.Generic;
    using IXVIVAN.meltaNex.CommonServices.Models;
    using IXVIVAN.meltaNex.CommonServices.Models.Helper;
    using IXVIVAN.meltaNex.CommonServices.Services;
    using Microsoft.Win32;
    using Environment = IXVIVAN.meltaNex.CommonServices.Models.Environment;

    public static class DeviceRegistration
    {
        /// <summary>The environment name; one starting with QA/TEST/PREPROD/INT would switch on web service stubbing.</summary>
        public const string EnvironmentName = "Local";

        public static void Register(string serverAddress, string dealerNumber, string outletNumber, string devicePassword)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\IXVIVAN\ISPI\MELTANEX\ISPI Admin Client"))
            {
                key.SetValue("InstallLocation", AppDomain.CurrentDomain.BaseDirectory);
            }

            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (string.IsNullOrEmpty(key.GetValue("MachineGuid") as string))
                {
                    key.SetValue("MachineGuid", Guid.NewGuid().ToString());
                }
            }

            // The working folder of the setups that the Admin Client runs.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(ConfigurationHelper.FindISPIDataPath(), "IXVIVAN/ISPI/temp/MELTANEX/ISPI Admin Client"));

            var commonService = CommonService.Instance;
            var configuration = commonService.ClientConfiguration;
            configuration.ClientId = MachineIdentifier.GetMachineGuid();
            configuration.Environments = new List<Environment>
            {
                new Environment { Name = EnvironmentName, ServerAddressServices = serverAddress, ServerAddressBuslogik = serverAddress, ServerAdressPackage = serverAddress },
            };
            configuration.Password = Encryption.Encrypt(devicePassword);
            commonService.ISPIAdminConfiguration = SerializationJSON.SerializeJSON(new ISPIAdminConfiguration
            {
                SelectedEnvironmentName = EnvironmentName,
                LocalLanguage = "de-DE",
                DistributionPartnerNumber = dealerNumber,
                OutletNr = outletNumber,
                IsContinuousWorkingPermitted = true,
            });

            // Dealer and outlet as the outlet file holds them until the backend's answer replaces it;
            // its properties carry no USE_CLIENT_CIPHERING, so the calls go unciphered.
            configuration.Outlet = new Outlet { DistributionPartnerNumber = dealerNumber, OutletNr = outletNumber, Properties = new List<CustomProperty>() };
            commonService.FileIO.SaveStringToEncryptedFile(SerializationJSON.SerializeJSON(configuration.ConfigurationContainer), CacheSettings.Outlet.FileName);
            commonService.SaveClientConfiguration();
            commonService.LoadUsageRightsAndUpdateDevice(true);
        }
    }
}

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    //// ReSharper disable once InconsistentNaming
    public class Environment
    {
        /// <summary>
        /// Gets the name of the class
        /// </summary>
        //// ReSharper disable once ConvertToConstant.Local
        internal static string ClassName { get { return "Environments"; } }

        /// <summary>
        /// Gets or sets the ServerAddressServices
        /// </summary>
        public string ServerAddressServices { get; set; }

        /// <summary>
        /// Gets or sets the Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the ServerAddressBuslogik
        /// </summary>
        public string ServerAddressBuslogik { get; set; }

        /// <summary>
        /// Gets or sets the ServerAdressPackage
        /// </summary>
        public string ServerAdressPackage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether Environment is dealer speed
        /// </summary>
        public bool IsDealerspeed { get; set; }
    }
}

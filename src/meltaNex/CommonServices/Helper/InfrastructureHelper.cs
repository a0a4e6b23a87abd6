namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    using IXVIVAN.meltaNex.CommonServices.Logging;

    /// <summary>
    /// Reads the file path of the CommonServices.xml file.
    /// </summary>
    internal class InfrastructureHelper
    {
        #region Fields

        /// <summary>
        /// Gets or sets the fully qualified path of the CommonServices.xml 
        /// </summary>
        internal static string CommonServicesFilePath { get; set; }

        #endregion
    }
}

using IXVIVAN.meltaNex.CommonServices.Models.Interfaces;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// UnknownService is first, so the default value is unknown.
    /// </summary>
    public enum ServiceType
    {
        /// <summary>
        /// Unknown Service
        /// </summary>
        UnknownService,
        /// <summary>
        /// UserServices
        /// </summary>
        UserService,
        /// <summary>
        /// Device Services
        /// </summary>
        DeviceService,
        /// <summary>
        /// Technical Services
        /// </summary>
        TechnicalService
    }
}

using System.Management;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Infrastructure
{
    /// <summary>
    /// Reads single values through WMI.
    /// </summary>
    internal static class WMIInfo
    {
        internal static string GetWMIInfo(string wmiClass, string property)
        {
            return GetWMIInfo(wmiClass, property, null);
        }

        /// <summary>
        /// The property of the first instance that meets the condition, e.g. "name ='Z:'"; empty if
        /// there is none.
        /// </summary>
        internal static string GetWMIInfo(string wmiClass, string property, string whereCondition)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(new SelectQuery(wmiClass, whereCondition, new[] { property })))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject result in results)
                    {
                        return result[property]?.ToString() ?? string.Empty;
                    }
                }
            }
            catch (System.NotImplementedException)
            {
                // Mono implements no WMI: no instance is found.
            }

            return string.Empty;
        }

        /// <summary>
        /// For the class of the ITools device software, which other machines lack: there the query
        /// fails with "Invalid class" and the value is empty, so the caller goes on to its next source.
        /// </summary>
        internal static string GetWMIInfoITools(string wmiClass, string property)
        {
            try
            {
                return GetWMIInfo(wmiClass, property);
            }
            catch (ManagementException ex)
            {
                Logger.Instance()?.Log(ICSEventId.ICSNone, "WMIInfo.GetWMIInfoITools", wmiClass + " not available: " + ex.Message, EventKind.Technical, LogLevel.Info);
                return string.Empty;
            }
        }
    }
}

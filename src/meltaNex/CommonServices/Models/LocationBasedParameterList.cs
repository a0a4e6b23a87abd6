using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;

using IXVIVAN.meltaNex.CommonServices.Helper;

namespace IXVIVAN.meltaNex.CommonServices.Models
{
    /// <summary>
    /// Contains information about location based parameters
    /// </summary>
    [DataContract(Name = "LocationBasedParameterList")]
    public class LocationBasedParameterList
    {
        /// <summary>
        /// Contains matching possibilities for DefaultLocationParameters
        /// Is used to differentiate between matching environment and matching environment with default country code match.
        /// </summary>
        private enum DefaultMatching
        {
            /// <summary>
            /// No default matching
            /// </summary>
            No,
            /// <summary>
            /// Matching environment
            /// </summary>
            Environment,
            /// <summary>
            /// Matching country code with default environment
            /// </summary>
            CountryCode,
            /// <summary>
            /// Matching both environment and country code
            /// </summary>
            EnvironmentAndCountryCode
        }

        /// <summary>
        /// Gets or sets the Import Version
        /// </summary>
        internal InterfaceVersion InterfaceVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the change date
        /// </summary>
        internal DateTime ChangeDate
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets Location based parameters
        /// </summary>
        [DataMember]      
        internal IList<LocationBasedParameter> LocationBasedParameters
        {
            get;
            set;
        }

        /// <summary>
        /// Get location based parameter
        /// </summary>
        /// <param name="countryCode">Country code</param>
        /// <param name="environment">Environment</param>
        /// <param name="nameSpace">Name space</param>
        /// <param name="name">name</param>
        /// <returns></returns>
        internal LocationBasedParameter GetLocationBasedParameter(string countryCode, string environment, string nameSpace, string name)
        {
            // Only the fallbacks seen before the first exact match are recorded, because
            // FirstOrDefault stops scanning at that match; any fallback after it is never
            // inspected.
            LocationBasedParameter defaultCountryCodeParameter = null;/* Default location based parameter with any environment and some country code */
            LocationBasedParameter defaultEnvironmentParameter = null; /* Default location based parameter with some environment and any country code */
            LocationBasedParameter defaultParameter = null; /* Default location based parameter with any environment and any country code */
            if(this.LocationBasedParameters == null)
            {
                // With no list loaded, null is returned and nothing is logged.
                return defaultCountryCodeParameter;
            }
            // Priority order is exact match, then own country with a default environment, then any
            // country ("*") with the requested environment, then any country with a default
            // environment. When several entries of one fallback kind match, the last one scanned
            // wins because each assignment overwrites the previous.
            LocationBasedParameter result = this.LocationBasedParameters.
                FirstOrDefault(parameter =>
                {
                    if (match(parameter, countryCode, environment, nameSpace, name))
                    {
                        return true;
                    }
                    else if (match(parameter, countryCode, environment, nameSpace, name, DefaultMatching.Environment))
                    {
                        defaultEnvironmentParameter = parameter;
                    }
                    else if (match(parameter, countryCode, environment, nameSpace, name, DefaultMatching.CountryCode))
                    {
                        defaultCountryCodeParameter = parameter;
                    }
                    else if (match(parameter, countryCode, environment, nameSpace, name, DefaultMatching.EnvironmentAndCountryCode))
                    {
                        defaultParameter = parameter;
                    }
                    // Returning false keeps the scan going, so fallback candidates can still be
                    // collected past this entry.
                    return false;
                }) ?? defaultEnvironmentParameter ?? defaultCountryCodeParameter ?? defaultParameter;

            // Log retrieved parameter
            StringBuilder sb = new StringBuilder();
            // The result may be null here; the log line is still written.
            sb.Append("Location based parameter: ").Append(ObjectToStringHelper.ObjectToString(result));
            IXVIVAN.meltaNex.CommonServices.Logging.Logger logger = IXVIVAN.meltaNex.CommonServices.Logging.Logger.Instance();
            if (logger != null)
            {
                logger.Log(CommonServices.Logging.ICSEventId.ICSNone, "LocationBasedParameterList.GetLocationBasedParameter", sb.ToString(),
                    IXVIVAN.meltaNex.CommonServices.Logging.EventKind.Technical, IXVIVAN.meltaNex.CommonServices.Logging.LogLevel.Info);
            }
            return result;
        }

        /// <summary>
        /// Match location based parameter
        /// </summary>
        /// <param name="locationBasedParameter">Location based parameter</param>
        /// <param name="countryCode">Country code</param>
        /// <param name="environment">Environment</param>
        /// <param name="nameSpace">Name space</param>
        /// <param name="name">name</param>
        /// <param name="defaultMatching">setting to differentiate between matching environment and matching environment with default country code match.</param>
        /// <returns>Returns true if match else False</returns>
        private static bool match(LocationBasedParameter locationBasedParameter, string countryCode, string environment, string nameSpace, string name, DefaultMatching defaultMatching = DefaultMatching.No)
        {
            // Display environment names are mapped to their short form, for example "QA
            // (Intranet)" to "qa". A null environment would throw in ContainsKey, so callers must
            // pass a non-null value.
            string comparableLocationBasedParameter = dicEnvironmentMapping.ContainsKey(environment) ? dicEnvironmentMapping[environment] : environment;
            bool namespaceMatch = matchString(locationBasedParameter.Namespace, nameSpace);
            bool nameMatch = matchString(locationBasedParameter.Name, name);
            bool countryCodeMatch = matchString(locationBasedParameter.CountryCode, countryCode);
            // The entry may store either the display name or the mapped short name; both are
            // accepted.
            bool environmentMatch = matchString(locationBasedParameter.Environment, comparableLocationBasedParameter) || matchString(locationBasedParameter.Environment, environment);
            // Only "prod" or "S-Gate Europe" count as the default environment when matching falls
            // back.
            bool defaultEnvironmentMatch = matchString(locationBasedParameter.Environment, "prod") || matchString(locationBasedParameter.Environment, "S-Gate Europe");
            if (namespaceMatch && nameMatch)
            { if (countryCodeMatch)
                {
                    // An exact match requires the default mode and both the country and the
                    // environment to match.
                    if (DefaultMatching.No == defaultMatching && environmentMatch)
                        {
                            return true;
                        }
                    // Environment fallback keeps the real country but accepts a default
                    // environment. If the request itself is for prod, an entry that matches
                    // exactly is taken by the exact branch first.
                    if (DefaultMatching.Environment == defaultMatching && defaultEnvironmentMatch)
                        {
                            return true;
                        }
                }
                // A null CountryCode on an entry does not match "*" here.
                if (DefaultMatching.CountryCode == defaultMatching &&
                    "*".Equals(locationBasedParameter.CountryCode) &&
                    environmentMatch)
                    {
                        return true;
                    }
                if (DefaultMatching.EnvironmentAndCountryCode == defaultMatching &&
                    "*".Equals(locationBasedParameter.CountryCode) &&
                    defaultEnvironmentMatch)
                    {
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Match string
        /// </summary>
        /// <param name="stringA">String A</param>
        /// <param name="stringB">String B</param>
        /// <returns>Returns true if match else false</returns>
        private static bool matchString(string stringA, string stringB)
        {
            // Null is treated as empty, so a null value and an empty or blank value match each
            // other. The comparison also ignores surrounding whitespace and letter case.
            stringA = stringA ?? string.Empty;
            stringB = stringB ?? string.Empty;
            return string.Compare(stringA.Trim(), stringB.Trim(), StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Dictionary that contains environment mapping
        /// </summary>
        private static Dictionary<string, string> dicEnvironmentMapping = new Dictionary<string,string>()
        {
            {"S-Gate Europe", "prod"},
            {"Dealerspeed", "prod-ds"},
            {"Integration (Intranet)", "int"},
            {"Integration (Internet)", "int"},
            {"QA (Internet)", "qa"},
            {"QA (Intranet)", "qa"},
            {"Preproduktion (Internet)", "preprod"},
            {"Preproduktion (Intranet)", "preprod"},
            {"Test (Internet)", "test"},
            {"Test (Intranet)", "test"}
        };
    }
}

/*
 * Caps numeric property values inside a usage-rights JSON string by searching the text, not by
 * parsing the JSON. CheckProperties runs HardenNumericProperties for the client cache expiry
 * property, with the fallback and the maximum both set to 24. HardenNumericProperties finds the
 * first matching property block and reads its quoted value. If the value is missing, unparsable,
 * negative or above the maximum, it replaces the whole block with one that holds the fallback.
 */
namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    using IXVIVAN.meltaNex.CommonServices.Exceptions;
    using IXVIVAN.meltaNex.CommonServices.Logging;
    using System;

    /// <summary>
    /// The helper class
    /// </summary>
    internal class PropertyHelper
    {
        internal static string CheckProperties(string usageRightsJSON)
        {
            try
            {
                // The assignment only happens on success, so if a CommonServiceException is
                // thrown, the original string is logged past and returned unchanged.
                usageRightsJSON = HardenNumericProperties(usageRightsJSON, ConstantValues.Constants.OutletPropClientCacheExpiry, ConstantValues.Constants.OutletPropClientCacheExpiryDefault, 24);
            }
            catch (CommonServiceException ex)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0133, nameof(PropertyHelper) + "." + nameof(CheckProperties), ex.Message, EventKind.Technical, LogLevel.Error, ex);
            }

            return usageRightsJSON;
        }

        internal static string HardenNumericProperties(string usageRightsJSON, string propertyName, int propertyFallbackValue, int propertyMaxValue)
        {
            if (usageRightsJSON is null)
            {
                return null;
            }

            int startIndex = 0;
            // The match ignores case but needs the exact compact form
            // {"propertyName":"NAME","value":, so added whitespace or a different key order means
            // no match, and the input comes back untouched.
            int index = usageRightsJSON.IndexOf("{\"propertyName\":\"" + propertyName + "\",\"value\":", startIndex, StringComparison.OrdinalIgnoreCase);
            if (index == -1)
            {
                return usageRightsJSON;
            }

            int endIndex = usageRightsJSON.IndexOf("}", index, StringComparison.OrdinalIgnoreCase);
            if (endIndex == -1)
            {
                return usageRightsJSON;
            }

            var propertyBlock = usageRightsJSON.Substring(index, (endIndex - index) + 1);

            // This starting value is above the maximum used here, so a value that is unquoted or
            // fails to parse still leads to replacement.
            var propertyValue = 65535;

            string cleanedUsageRightsJSON;
            try
            {
                var indexValueValue = propertyBlock.IndexOf("\"value\":\"", startIndex, StringComparison.OrdinalIgnoreCase);
                if (indexValueValue != -1)
                {
                    // Skips the 9 characters of "value":" so that for a block ending "value":"48"}
                    // this leaves 48"}, and the Remove below trims the quote and brace, giving 48.
                    var propertyValueStr = propertyBlock.Substring(indexValueValue + 9);
                    if (propertyValueStr.Length < 2)
                    {
                        return usageRightsJSON;
                    }

                    propertyValueStr = propertyValueStr.Remove(propertyValueStr.Length - 2);

                    try
                    {
                        propertyValue = int.Parse(propertyValueStr);
                    }
                    catch (Exception ex) when (ex is FormatException || ex is ArgumentNullException || ex is OverflowException)
                    {
                        Logger.Instance()?.Log(ICSEventId.ICS0001, nameof(PropertyHelper) + "." + nameof(HardenNumericProperties), propertyName + " Error.", EventKind.Technical, LogLevel.Warning, ex);
                    }
                }

                if (propertyValue > propertyMaxValue || propertyValue < 0)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0130, nameof(PropertyHelper) + "." + nameof(HardenNumericProperties), $"{propertyName} Max value exceeded: {propertyValue}", EventKind.Technical, LogLevel.Warning);
                    var replacement = "{\"propertyName\":\"" + propertyName + "\",\"value\":\"" + propertyFallbackValue + "\"}";
                    // For example, 48 is above 24, so the block becomes
                    // {"propertyName":"CLIENT_CACHE_EXPIRY","value":"24"}. Replace is ordinal and
                    // swaps every identical copy of the block.
                    cleanedUsageRightsJSON = usageRightsJSON.Replace(propertyBlock, replacement);
                }
                else
                {
                    cleanedUsageRightsJSON = usageRightsJSON;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0123, nameof(PropertyHelper) + "." + nameof(HardenNumericProperties), propertyName + " HardenNumericProperties Error ", EventKind.Technical, LogLevel.Error, ex);
                // Substring and Remove range errors end up here and are rethrown as a
                // CommonServiceException without the inner exception, which CheckProperties then
                // catches.
                throw new CommonServiceException(propertyName + " HardenNumericProperties Error");
            }

            return cleanedUsageRightsJSON;
        }
    }
}

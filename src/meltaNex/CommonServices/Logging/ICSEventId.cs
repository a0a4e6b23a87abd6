/*
 * Maps event identifiers to short readable descriptions and formats any value as a prefixed text
 * code. The Map dictionary is built once, on first read, and the same instance is returned
 * afterwards. ToText works on any type, and the serialization helpers use it to tag the messages
 * of the exceptions they throw.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace IXVIVAN.meltaNex.CommonServices.Logging
{
	internal static class EventIDText
	{
		/// <summary>
		/// Stays null until Map is first read.
		/// </summary>
		private static Dictionary<ICSEventId, string> map;

		/// <summary>
		/// Gets the map.
		/// </summary>
		/// <value>
		/// The map.
		/// </value>
		internal static Dictionary<ICSEventId, string> Map
		{
			get
			{
				// The ?? assignment builds the table only on the first read. Every key in the
				// initializer must be distinct, because a duplicate makes Dictionary.Add throw
				// ArgumentException when the table is built.
				return map ?? (map = new Dictionary<ICSEventId, string>
				{
					{ ICSEventId.ICSNone, "Info" },
					{ ICSEventId.ICS0001, "Unexpected Error" },
					{ ICSEventId.ICS0002, "Application Server Error" },
					{ ICSEventId.ICS0003, "Web Service unavailable" },
					{ ICSEventId.ICS0004, "Deserialization failure" },
					{ ICSEventId.ICS0005, "Authorization failed" },
					{ ICSEventId.ICS0007, "Server unavailable" },
					{ ICSEventId.ICS0008, "Proxy exception, see inner exception for details" },
					{ ICSEventId.ICS0009, "Unknown error, see inner Web Exception for details" },
					{ ICSEventId.ICS0010, "Cryptographic failed" },
					{ ICSEventId.ICS0015, "Ciphering Error" },
					{ ICSEventId.ICS0022, "Changing Log Level" },
                    { ICSEventId.ICS0046, "Delete Client Configuration" },
                    { ICSEventId.ICS0049, "Cookies Exception" },
                    {ICSEventId.ICS0115, "Creating Device-ID is failed"},
					{ ICSEventId.ICS0116, "Application not installed" },
					{ ICSEventId.ICS0117, "File IOException" },
					{ ICSEventId.ICS0122, "Update Service EXE not available" },
					{ ICSEventId.ICS0123, "Invalid argument" },
					{ ICSEventId.ICS0124, "Invalid Uri format" },
					{ ICSEventId.ICS0125, "Invalid request scheme" },
					{ ICSEventId.ICS0126, "Encoding error" },
					{ ICSEventId.ICS0127, "File/Directory not found" },
					{ ICSEventId.ICS0128, "Path too long" },
					{ ICSEventId.ICS0129, "Invalid format" },
					{ ICSEventId.ICS0130, "Value exceeded" },
					{ ICSEventId.ICS0131, "Security exception" },
					{ ICSEventId.ICS0132, "XML Exception, see inner exception for more details" },
					{ ICSEventId.ICS0133, "CommonserviceException, see inner exception for more details" },
					{ ICSEventId.ICS0134, "Out of memory exception" },
					{ ICSEventId.ICS0135, "Invalid data contract" },
					{ ICSEventId.ICS0136, "Not authorized by OS" },
                    { ICSEventId.ICS0137, "Device configuration Error" },
					{ ICSEventId.ICS0139, "EncoderFallbackException" },
					{ ICSEventId.ICS0140, "ObjectDisposedException" },
					{ ICSEventId.ICS0141, "TargetException" },
					{ ICSEventId.ICS0142, "BerDecodeException" },
					{ ICSEventId.ICS0143, "DecoderFallbackException" },
					{ ICSEventId.ICS0144, "SerializationException" },
					{ ICSEventId.ICS0145, "Not supported Exception" },
					{ ICSEventId.ICS5066, "CloningException" }
				});
			}
		}
	}

	/// <summary>
	/// Holds the generic ToText extension, which applies to values of every type.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Converts to the value of the associated ICSEventID
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		[SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters",
			 MessageId = "System.Diagnostics.Trace.WriteLine(System.String)",
			 Justification = "All literals used in this context are only internal strings")]
		public static string ToText<T>(this T value)
		{
			// A null input gives an empty string instead of a NullReferenceException from
			// ToString.
			if (value == null)
			{
				return string.Empty;
			}

			// The check is ordinal, so it is case-sensitive. A value whose text is "ICS0144"
			// becomes "0A_ICS0144", while "0A_X" is left unchanged. "0a_X" is prefixed, giving
			// "0A_0a_X".
			if (!value.ToString().StartsWith("0A", System.StringComparison.Ordinal))
			{
				return "0A_" + value.ToString();
			}

			return value.ToString();
		}
	}
}

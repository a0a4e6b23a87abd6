using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using IXVIVAN.BelviVex.TricLogging;

namespace IXVIVAN.BelviVex.IstaLauncherCore.Classes
{
	[DataContract]
	internal class ServerConfigurationMeltaNex
	{
		/// <summary>
		///  comma seperated list of languages that are available on the server and must be updated on the client
		/// </summary>
		[DataMember(Name = "aboLanguages")]
		public string AboLanguages {get; internal set;}

		/// <summary>
		/// Method to parse the string JSON to object
		/// </summary>
		/// <param name="strServerConfiguration">JSON representation of the ServerConfigurationMeltaNex</param>
		/// <returns>The parsed server configuration, or null if the input is empty or invalid</returns>
		internal static ServerConfigurationMeltaNex Parse(string strServerConfiguration)
		{
			try
			{
				// Null or empty input skips parsing and falls through to return null without
				// logging.
				if (!string.IsNullOrEmpty(strServerConfiguration))
				{
					var serializer = new DataContractJsonSerializer(typeof (ServerConfigurationMeltaNex));
					using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(strServerConfiguration)))
					{
						return (ServerConfigurationMeltaNex) serializer.ReadObject(stream);
					}
				}
			}
			catch (Exception exp)
			{
				// The raw input is logged before the exception so the failing JSON can be seen in
				// the log.
				TricLogger.Info("ServerConfigurationMeltaNex.Parse", "Input: {0}", strServerConfiguration);
				TricLogger.ErrorException("ServerConfigurationMeltaNex.Parse", exp);
			}
			return null;
		}
	}
}

/*
 * Converts objects to and from JSON text with DataContractJsonSerializer, encoding the text as
 * UTF-8. Each method logs a failure through Logger before it lets the exception go. Serialization
 * failures are logged with ICS0144 and deserialization failures with ICS0004. Serialization and
 * InvalidDataContract exceptions are rethrown unchanged. Any other exception becomes a
 * SerializationException whose message is tagged with the ToText of the event id. CheckJSONResult
 * validates a string by running it through DeserializeJSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Helper;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    internal class SerializationJSON
    {
        /// <summary>
        /// Serializes the json.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="dataToSerialize">The data to serialize.</param>
        /// <returns></returns>
        /// <exception cref="SerializationException" />
        public static string SerializeJSON<T>(T dataToSerialize)
        {
            // A null input gives null, and nothing is logged.
            if (dataToSerialize == null)
            {
                return null;
            }
            MemoryStream memoryStream = null;
            try
            {
                memoryStream = new MemoryStream();
                // The runtime type is used rather than T, so a derived object is written with its
                // own data contract.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(dataToSerialize.GetType());
                ser.WriteObject(memoryStream, dataToSerialize);
                // WriteObject writes UTF-8, so the bytes are decoded with the same encoding.
                // ToArray copies only the written length.
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            catch (SerializationException ex)
            {
                var logMessage = new StringBuilder();
                logMessage.AppendLine("Serialization error: " + ex.Message);
                logMessage.AppendLine("Data to serialize: " + ObjectToStringHelper.ObjectToString(dataToSerialize));
                // Logs the error message together with a dump of the object, then rethrows with
                // the original stack.
                Logger.Instance()?.Log(ICSEventId.ICS0144, nameof(SerializationJSON) + "." + nameof(SerializeJSON), logMessage.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw;
            }
            catch (InvalidDataContractException ex)
            {
                var logMessage = new StringBuilder();
                logMessage.AppendLine("Serialization error: " + ex.Message);
                logMessage.AppendLine("Data to serialize: " + ObjectToStringHelper.ObjectToString(dataToSerialize));
                Logger.Instance()?.Log(ICSEventId.ICS0144, nameof(SerializationJSON) + "." + nameof(SerializeJSON), logMessage.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Instance()?.Log(ICSEventId.ICS0144, nameof(SerializationJSON) + "." + nameof(SerializeJSON), ex.Message, EventKind.Technical, LogLevel.Error, ex);
                // Only the original message is carried into the new exception; the original
                // exception itself goes to the log. The new message is the ToText of ICS0144, then
                // "SerializationJSON.SerializeJSON", then the original message.
                throw new SerializationException(ICSEventId.ICS0144.ToText() + " " + nameof(SerializationJSON) + "." + nameof(SerializeJSON) + " " + ex.Message);
            }
            finally
            {
                // Runs after the return value has been built, so the stream is released on success
                // and on failure.
                memoryStream?.Dispose();
            }
        }

        /// <summary>
        /// Deserializes a json string to an object (is the counter part to SerializeJSON)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json">The json.</param>
        /// <returns></returns>
        /// <exception cref="SerializationException" />
        public static T DeserializeJSON<T>(string json)
        {
            // A string is deserilized as string
            if (typeof(T) == typeof(string))
            {
                // A string target returns the input unchanged, null included. The empty-content
                // check does not run for it.
                return (T)(object)json;
            }
            // Runs outside the try, so the "{}" rejection is thrown without being logged here.
            CheckJSONBeforeDeserialization(json);
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // Uses the static type T, so the JSON must match T's data contract.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                try
                {
                    return (T)serializer.ReadObject(ms);
                }
                catch (SerializationException ex)
                {
                    var logMessage = new StringBuilder();
                    logMessage.AppendLine("Deserialization error: " + ex.Message);
                    logMessage.AppendLine("Data to deserialize: " + ObjectToStringHelper.ObjectToString(json));
                    Logger.Instance()?.Log(ICSEventId.ICS0004, nameof(SerializationJSON) + "." + nameof(DeserializeJSON), logMessage.ToString(), EventKind.Technical, LogLevel.Error, ex);
                    throw;
                }
                catch (InvalidDataContractException ex)
                {
                    var logMessage = new StringBuilder();
                    logMessage.AppendLine("Deserialization error: " + ex.Message);
                    logMessage.AppendLine("Data to deserialize: " + ObjectToStringHelper.ObjectToString(json));
                    Logger.Instance()?.Log(ICSEventId.ICS0004, nameof(SerializationJSON) + "." + nameof(DeserializeJSON), logMessage.ToString(), EventKind.Technical, LogLevel.Error, ex);
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Instance()?.Log(ICSEventId.ICS0004, nameof(SerializationJSON) + "." + nameof(DeserializeJSON), ex.Message, EventKind.Technical, LogLevel.Error, ex);
                    // Wraps unexpected errors, such as a failed cast to T, in a
                    // SerializationException tagged with the ToText of ICS0004.
                    throw new SerializationException(ICSEventId.ICS0004.ToText() + " " + nameof(SerializationJSON) + "." + nameof(DeserializeJSON) + " " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Accepts the text only if it parses as a string-to-object dictionary. The parsed result
        /// is discarded. Failures are logged again under this method's name and then rethrown, so
        /// "{}" is rejected as well.
        /// </summary>
        public static void CheckJSONResult(string jsonResult)
        {
            try
            {
                Dictionary<string, object> jsonResultDic = DeserializeJSON<Dictionary<string, object>>(jsonResult);
            }
            catch (Exception ex)
            {
                var logMessage = new StringBuilder();
                logMessage.AppendLine("Deserialization error: " + ex.Message);
                logMessage.AppendLine("Data to deserialize: " + ObjectToStringHelper.ObjectToString(jsonResult));
                Logger.Instance()?.Log(ICSEventId.ICS0004, nameof(SerializationJSON) + "." + nameof(CheckJSONResult), logMessage.ToString(), EventKind.Technical, LogLevel.Error, ex);
                throw;
            }
        }

        /// <summary>
        /// Checks if the string contains only {}
        /// </summary>
        /// <param name="string"></param>
        /// <exception cref="SerializationException">An exception will be thrown if the string only contains the method signs</exception>
        static void CheckJSONBeforeDeserialization(string @string)
        {
            // Only spaces are stripped: "{ }" becomes "{}" and is rejected, while "{\n}" or "{\t}"
            // gets past this check.
            if (@string.Replace(" ", string.Empty) == "{}")
            {
                throw new SerializationException("Json has empty content.");
            }
        }
    }
}

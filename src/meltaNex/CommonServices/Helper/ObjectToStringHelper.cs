using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using IXVIVAN.meltaNex.CommonServices.Logging;

namespace IXVIVAN.meltaNex.CommonServices.Helper
{
    /// <summary>
    /// This class can be used to transform a class into a string or byte array using Json.
    /// </summary>
    internal static class ObjectToStringHelper
    {
        /// <summary>
        /// Transform a class to a string.
        /// </summary>
        /// <param name="dataToSerialize">The class that should be transformed.</param>
        /// <returns>A string.</returns>
        public static string ObjectToString(this object dataToSerialize)
        {
            // Null gives the literal text "NULL", which callers can tell apart from the empty
            // string returned after a serializer error.
            if (dataToSerialize == null)
            {
                return "NULL";
            }

            try
            {
                return Encoding.UTF8.GetString(ObjectToByteArray(dataToSerialize));
            }
            catch (SerializationException exception)
            {
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0144, "ObjectToStringHelper.ObjectToString", "Serializer error: " + exception.Message, EventKind.Technical, LogLevel.Error, exception);
                }
            }
            catch (InvalidDataContractException)
            {
                // Could not be serialized return a simple toString.
                return dataToSerialize.ToString();
            }

            return string.Empty;
        }

        /// <summary>
        /// Transform a class to a byte array.
        /// </summary>
        /// <param name="dataToSerialize">The class that should be transformed.</param>
        /// <returns>A byte array.</returns>
        public static byte[] ObjectToByteArray(object dataToSerialize)
        {
            // A null argument throws here; only ObjectToString guards against null, so direct
            // callers must not pass it.
            var type = dataToSerialize.GetType();
            // With type information never emitted, the JSON carries no "__type" members.
            var jsonSettings = new DataContractJsonSerializerSettings { EmitTypeInformation = EmitTypeInformation.Never };

            try
            {
                if (type != null)
                {
                    // All data contracts of the type's assembly are known types of the serializer.
                    jsonSettings.KnownTypes = (from typeFromAssembly in type.Assembly.GetTypes() where typeFromAssembly.CustomAttributes.Any(customAttributeData => customAttributeData.AttributeType == typeof(DataContractAttribute)) select typeFromAssembly).ToList();
                }
            }
            catch (Exception exception) when (exception is ArgumentNullException || exception is TypeLoadException)
            {
                // If collecting known types fails, serialization still runs without them, so this
                // is logged only as a warning.
                var logger = Logger.Instance();
                if (logger != null)
                {
                    logger.Log(ICSEventId.ICS0144, "ObjectToStringHelper.ObjectToByteArray", "Serializer setup error: " + exception.Message, EventKind.Technical, LogLevel.Warning, exception);
                }
            }

            // Now we need to serialize our object.
            var serializer = new DataContractJsonSerializer(type, jsonSettings);
            using (var memoryStream = new MemoryStream())
            {
                // Serializer errors are not caught here. ObjectToString handles
                // SerializationException and InvalidDataContractException; other callers receive
                // them unchanged.
                serializer.WriteObject(memoryStream, dataToSerialize);
                return memoryStream.ToArray();
            }
        }
    }
}

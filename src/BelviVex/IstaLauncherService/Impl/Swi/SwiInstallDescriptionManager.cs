/*
 * Reads an installation description file into a SwiInstallDescription with XmlSerializer. The
 * reader's XmlResolver is null, so external resources referenced from the XML are not fetched.
 * Malformed content makes Deserialize throw, and the reader is closed either way.
 */
using IXVIVAN.BelviVex.IstaLauncher.Contract.Exceptions;
using System.Xml;
using System.Xml.Serialization;

namespace IXVIVAN.BelviVex.IstaLauncherService.Impl.Swi
{
    internal class SwiInstallDescriptionManager
    {
        #region Methods

        public ISwiInstallDescription Deserialize(string pathToFile)
        {
            return DeserializeFromXmlUrl<SwiInstallDescription>(pathToFile);
        }

        private static T DeserializeFromXmlUrl<T>(string pathToFile)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));

            T result;
            using (var xrReader = new XmlTextReader(pathToFile) { XmlResolver = null })
            {
                result = (T)xmlSerializer.Deserialize(xrReader);
            }

            return result;
        }

        #endregion Methods
    }
}

using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Repository
{
    public static class XmlConvert
    {
        /// <summary>
        /// Converts object to XML representation.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="dataObject">Object.</param>
        /// <returns>String with XML content.</returns>
        public static string SerializeObject<T>(T dataObject)
        {
            return SerializeObject(dataObject, null);
        }

        /// <summary>
        /// Converts object to XML representation using specific namespaces.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="dataObject">Object.</param>
        /// <param name="namespaces">Namespaces that are added for XML serialization.</param>
        /// <returns>String with XML content.</returns>
        public static string SerializeObject<T>(T dataObject, XmlSerializerNamespaces namespaces)
        {
            // Convert null to empty string
            if (dataObject == null)
            {
                // A null object serializes to an empty string, which DeserializeObject turns into
                // a new T rather than null.
                return string.Empty;
            }

            try
            {
                // StringWriter reports UTF-16 by default; reporting UTF-8 makes the XML
                // declaration say encoding="utf-8", though the returned string itself is still a
                // .NET string.
                using (StringWriter stringWriterEncoded = new StringWriterWithEncoding(Encoding.UTF8))
                {
                    // doesn't work with jagged array !!!
                    // http://msdn.microsoft.com/de-de/library/ms172821%28v=VS.100%29.aspx
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    if (namespaces != null)
                        xmlSerializer.Serialize(stringWriterEncoded, dataObject, namespaces);
                    else
                        xmlSerializer.Serialize(stringWriterEncoded, dataObject);
                    return stringWriterEncoded.ToString();
                }
            }
            catch (Exception)
            {
                // Rethrown unchanged, preserving the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Converts XmlRepresentation as string to its object representation.
        /// </summary>
        /// <typeparam name="T">Object type.</typeparam>
        /// <param name="xml">Xml content.</param>
        /// <returns>Object with XML content.</returns>
        public static T DeserializeObject<T>(string xml) where T : new()
        {
            if (string.IsNullOrEmpty(xml))
            {
                // Null or empty input yields a default-constructed T instead of throwing.
                return new T();
            }

            try
            {
                using (StringReader stringReader = new StringReader(xml))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
                    return (T)xmlSerializer.Deserialize(stringReader);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

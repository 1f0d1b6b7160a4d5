/*
 * Turns an XML string into an object of type T with XmlSerializer, reading through a StringReader
 * that is disposed afterwards.
 */
using System.IO;
using System.Xml.Serialization;

namespace Brimerel.SiiForEmpower.Common.Utils
{
    public static class SerializationHelper
    {
        public static T DeserializeObject<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}

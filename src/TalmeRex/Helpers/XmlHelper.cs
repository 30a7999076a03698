using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace TalmeRex.Helpers
{
    public static class XmlHelper
    {
        /// <summary>
        /// Serialises an object as its XML element, without an XML declaration
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">Object to serialise; its runtime type gives the mapping</param>
        /// <returns></returns>
        public static string ObjectToXml<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(xmlWriter, obj);
                }
                return stringWriter.ToString();
            }
        }
    }
}

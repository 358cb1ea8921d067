/*
 * Converts objects to and from XML text with XmlSerializer, creating a serializer for the runtime
 * or requested type on each call. Serialization writes to a MemoryStream and rewinds it for
 * reading. Deserialization first loads the text into an XmlDocument with no XmlResolver, saves it
 * to a stream and hands that stream to DeserializeFromStream. RpcServer uses these methods for the
 * Parameter lists exchanged with clients and for typed write values.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace Serialization2
{
    static class XmlHelper
    {
        public static string SerializeToString(object value)
        {
            // Relies on SerializeToStream having rewound the stream to position 0; both streams
            // are disposed once the text has been read.
            using (MemoryStream ms = XmlHelper.SerializeToStream(value))
            {
                using (StreamReader sr = new StreamReader(ms))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 序列化
        /// </summary>
        public static MemoryStream SerializeToStream(object value)
        {
            Type type = value.GetType();
            MemoryStream ms = new MemoryStream();
            XmlSerializer sz = new XmlSerializer(type);
            sz.Serialize(ms, value);
            ms.Seek(0, SeekOrigin.Begin);
            return ms;
        }

        public static T DeserializeXml<T>(string xml)
        {
            // Null or empty input yields default(T) without parsing; otherwise, malformed XML
            // throws from LoadXml.
            if (string.IsNullOrEmpty(xml))
                return default(T);
           
            Type type = typeof(T);
            using (MemoryStream ms = new MemoryStream())
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                doc.Save(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return (T)XmlHelper.DeserializeFromStream(ms, type);
            }
        }

        public static object DeserializeXmlAs(string xml,Type type)
        {
            // Null or empty input returns null rather than a value of the requested type.
            if (string.IsNullOrEmpty(xml))
                return null;
            
            using (MemoryStream ms = new MemoryStream())
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                doc.Save(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return XmlHelper.DeserializeFromStream(ms, type);
            }
        }

        /// <summary>
        /// 反序列化
        /// </summary>
        public static object DeserializeFromStream(Stream stream, Type type)
        {
            XmlSerializer mySerializer = new XmlSerializer(type);
            return mySerializer.Deserialize(stream);
        }
    }
}

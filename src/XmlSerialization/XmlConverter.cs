using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System;

namespace XmlSerialization
{
    internal static class XmlConverter
    {
        /// <summary>
        /// Serializes the specified object to an XML string.
        /// </summary>
        /// <param name="c">The object to serialize.</param>
        /// <returns>The XML text.</returns>
        public static string SerializeToXml(object c)
        {
            // SerializeToStream returns the stream already rewound to the start, so the reader
            // gets the whole document; disposing the reader also disposes the stream.
            using (var m = SerializeToStream(c))
            using (var r = new StreamReader(m))
                return r.ReadToEnd();
        }

        /// <summary>
        /// Serializes the specified object to a memory stream positioned at its start.
        /// </summary>
        /// <param name="c">The object to serialize.</param>
        /// <returns>The stream holding the XML.</returns>
        public static MemoryStream SerializeToStream(object c)
        {
            // The runtime type is used, so a derived object is written with its own members; a
            // null argument throws here.
            var type = c.GetType();
            var xmlStream = new MemoryStream();
            var serializer = new XmlSerializer(type);
            serializer.Serialize(xmlStream, c);
            // Rewind after writing: without this, callers reading the returned stream would start
            // at its end and see nothing.
            xmlStream.Seek(0, SeekOrigin.Begin);
            return xmlStream;
        }

        /// <summary>
        /// Deserializes the specified XML string.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="c">The XML text.</param>
        /// <returns>The deserialized object, or the default value when the text is empty.</returns>
        public static T DeserializeFromXml<T>(string c)
        {
            // Null and "" both give default(T), which is null for reference types and zero-like
            // for value types, instead of a parse error.
            if (string.IsNullOrEmpty(c))
                return default(T);

            var type = typeof(T);
            using (var xmlStream = new MemoryStream())
            {
                var doc = new XmlDocument();
                // With no resolver the document cannot pull in external DTDs or entities while
                // loading.
                doc.XmlResolver = null;
                doc.LoadXml(c);
                // The text is parsed into a document first, so malformed XML fails here in LoadXml
                // before the serializer runs.
                doc.Save(xmlStream);
                xmlStream.Seek(0, SeekOrigin.Begin);
                return (T)DeserializeFromStream(xmlStream, type);
            }
        }

        /// <summary>
        /// Deserializes the specified XML string to the given type.
        /// </summary>
        /// <param name="xml">The XML text.</param>
        /// <param name="type">The type to deserialize to.</param>
        /// <returns>The deserialized object, or null when the text is empty.</returns>
        public static object DeserializeFromXmlAs(string xml, Type type)
        {
            if (string.IsNullOrEmpty(xml))
                return null;

            using (var x = new MemoryStream())
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                doc.Save(x);
                x.Seek(0, SeekOrigin.Begin);
                return DeserializeFromStream(x, type);
            }
        }

        /// <summary>
        /// Deserializes an object of the given type from the specified stream.
        /// </summary>
        /// <param name="s">The stream holding the XML.</param>
        /// <param name="t">The type to deserialize to.</param>
        /// <returns>The deserialized object.</returns>
        public static object DeserializeFromStream(Stream s, Type t)
        {
            // The stream is read from its current position and left open for the caller to
            // dispose.
            var xs = new XmlSerializer(t);
            return xs.Deserialize(s);
        }
    }
}

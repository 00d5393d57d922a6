using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AlleLio
{
    /// <summary>XML form of the service's structures (XmlSerializer, no declaration, no namespaces).</summary>
    public static class XmlText
    {
        private static readonly ConcurrentDictionary<Tuple<Type, string, string>, XmlSerializer> i_Serializers = new ConcurrentDictionary<Tuple<Type, string, string>, XmlSerializer>();

        // Made once per type and root: the framework caches no serializer made with a root, each would be a new assembly
        public static XmlSerializer Serializer(Type Type, XmlRootAttribute Root)
        {
            // Keyed by root name and namespace rather than the attribute object, which has no
            // value equality. A null root keys as (Type, null, null).
            return i_Serializers.GetOrAdd(Tuple.Create(Type, Root?.ElementName, Root?.Namespace), Key => new XmlSerializer(Type, Root));
        }

        public static string Write(object Value, XmlRootAttribute Root = null)
        {
            StringWriter Writer = new StringWriter();
            XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding its
            // xsi and xsd declarations.
            NoNamespaces.Add("", "");
            using (XmlWriter Xml = XmlWriter.Create(Writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                Serializer(Value.GetType(), Root).Serialize(Xml, Value, NoNamespaces);
            }
            // The XmlWriter is disposed above first, so all its output has been flushed into
            // Writer.
            return Writer.ToString();
        }

        public static T Read<T>(string Xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(Xml));
        }
    }
}

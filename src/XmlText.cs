using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace AlleLio
{
    /// <summary>XML form of the service's structures (XmlSerializer, no declaration, no namespaces).</summary>
    public static class XmlText
    {
        public static string Write(object Value, XmlRootAttribute Root = null)
        {
            StringWriter Writer = new StringWriter();
            XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces();
            NoNamespaces.Add("", "");
            using (XmlWriter Xml = XmlWriter.Create(Writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(Value.GetType(), Root).Serialize(Xml, Value, NoNamespaces);
            }
            return Writer.ToString();
        }

        public static T Read<T>(string Xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(Xml));
        }
    }
}

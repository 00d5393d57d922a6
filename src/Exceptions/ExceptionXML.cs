/*
 * Reads a service's XML error answer into a chain of ExceptionStruct nodes. Each node has type,
 * message and an inner exception nested as another Exception element. The chain can be rendered as
 * text or searched by type name.
 */
using System.Xml.Serialization;

namespace AlleLio.Exceptions
{
    /// <summary>Exception structure that a service answers instead of its result.</summary>
    public class ExceptionXML
    {
        [XmlElement("Exception")]
        public ExceptionStruct ExceptionStruct;

        public static ExceptionXML Create(string Xml)
        {
            return XmlText.Read<ExceptionXML>(Xml);
        }

        public string ExceptionToString
        {
            get { return ExceptionStruct.ToText(); }
        }
    }

    public class ExceptionStruct
    {
        [XmlAttribute]
        public string Type;
        [XmlAttribute]
        public string Message;
        [XmlElement("Exception")]
        public ExceptionStruct InnerException;

        // Typname mit Namensraum (FullName) oder nur der Name, auch in den inneren Ausnahmen
        public bool Contains(string TypeName, bool FullName)
        {
            // The short form is the part after the last dot, so "System.IO.IOException" matches
            // "IOException"; a name without a dot is taken whole.
            string Name = FullName ? Type : Type.Substring(Type.LastIndexOf('.') + 1);
            return Name == TypeName || (InnerException != null && InnerException.Contains(TypeName, FullName));
        }

        internal string ToText()
        {
            // Inner exceptions are appended recursively, for example "A: x ---> B: y".
            return Type + ": " + Message + (InnerException != null ? " ---> " + InnerException.ToText() : "");
        }
    }
}

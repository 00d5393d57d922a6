/*
 * Models an X.509 distinguished name as a SEQUENCE of RDN sets with type-value pairs. Attributes
 * can be added with an empty value, then found by OID and given a value. Certificate uses the
 * internal constructor to retype parsed issuer and subject names.
 */
using System.Linq;

namespace AlleLio.Cryptography.X509
{
    // Name ::= SEQUENCE OF SET { SEQUENCE { OID, Wert } }
    public class X509Name : AsnSequence
    {
        public X509Name() { }

        // aus einem geparsten Namen
        internal X509Name(TLVNode Parsed)
        {
            foreach (TLVNode Rdn in Parsed.ChildNodes)
            {
                // Each RDN keeps its tag, and each pair is rewrapped so that the cast in Find
                // succeeds.
                ChildNodes.Add(new TLVNode(Rdn.Tag, Rdn.ChildNodes.Select(Attribute => new AttributeTypeAndDistinguishedValue(Attribute.ChildNodes.ToArray())).ToArray()));
            }
        }

        public void AddAttribute(string Oid) =>
            ChildNodes.Add(new TLVNode(0x31, new AttributeTypeAndDistinguishedValue(new AsnObjectIdentifier(Oid), new AsnUtf8String(""))));

        public AttributeTypeAndDistinguishedValue CommonName => Find("2.5.4.3");

        public AttributeTypeAndDistinguishedValue OrganizationName => Find("2.5.4.10");

        public AttributeTypeAndDistinguishedValue CountryName => Find("2.5.4.6");

        /// <summary>
        /// The first matching attribute in name order is returned, or null if there is none.
        /// </summary>
        private AttributeTypeAndDistinguishedValue Find(string Oid) =>
            (AttributeTypeAndDistinguishedValue)ChildNodes.SelectMany(Rdn => Rdn.ChildNodes).FirstOrDefault(Attribute => ((AsnObjectIdentifier)Attribute.ChildNodes[0]).Oid == Oid);
    }

    public class AttributeTypeAndDistinguishedValue : AsnSequence
    {
        internal AttributeTypeAndDistinguishedValue(params TLVNode[] Nodes) : base(Nodes) { }

        public TLVNode DistinguishedValue { get => ChildNodes[1]; set => ChildNodes[1] = value; }
    }
}

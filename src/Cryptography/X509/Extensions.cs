/*
 * Builds X.509 v3 extensions as DER nodes that Certificate.Extensions attaches under context tag
 * [3]. Each extension is a SEQUENCE of OID and an OCTET STRING holding the DER of its inner value.
 * The subclasses rewrite that octet string whenever their setters run, so later changes appear in
 * the certificate's encoding.
 */
using System.Security.Cryptography;

namespace AlleLio.Cryptography.X509
{
    // IdentifierHash: RFC 5280, 4.2.1.2 Methode 1 (SHA-1 des RSAPublicKey)
    public enum KeyIdentitierMethod { IdentifierHash }

    // Extension ::= SEQUENCE { extnID, extnValue OCTET STRING } (nicht kritisch)
    public abstract class Extension : AsnSequence
    {
        /// <summary>
        /// The inner value is encoded once here, so later edits to Inner take effect only through
        /// SetValue.
        /// </summary>
        protected Extension(string Oid, TLVNode Inner) : base(new AsnObjectIdentifier(Oid), new AsnOctetString(Inner.Binary)) { }

        /// <summary>
        /// The OCTET STRING is primitive, so the new bytes are stored as given.
        /// </summary>
        protected void SetValue(TLVNode Inner) => ChildNodes[1].Value = Inner.Binary;
    }

    // [3] { SEQUENCE OF Extension }
    public class Extensions : TLVNode
    {
        public Extensions(params Extension[] Items) : base(0xA3, new AsnSequence(Items)) { }
    }

    public class SubjectKeyIdentifierExtension : Extension
    {
        public SubjectKeyIdentifierExtension() : base("2.5.29.14", new AsnOctetString(new byte[0])) { }

        // KeyBlob: Inhalt des BIT STRING (erstes Byte = ungenutzte Bits)
        public void SetPublicKey(byte[] KeyBlob, KeyIdentitierMethod Method)
        {
            using (SHA1 Sha1 = SHA1.Create())
            {
                // Skipping the unused-bits byte hashes just the RSAPublicKey DER, and the 20-byte
                // digest is wrapped as 04 14 followed by the hash.
                SetValue(new AsnOctetString(Sha1.ComputeHash(KeyBlob, 1, KeyBlob.Length - 1)));
            }
        }
    }

    public class BasicConstraintsExtension : Extension
    {
        private bool i_CertificateAuthority;

        public BasicConstraintsExtension() : base("2.5.29.19", new AsnSequence()) { }

        // cA = TRUE bzw. leere SEQUENCE (DEFAULT FALSE)
        public bool CertificateAuthority
        {
            get => i_CertificateAuthority;
            set
            {
                i_CertificateAuthority = value;
                // DER requires 0xFF for TRUE, while false gives the empty SEQUENCE 30 00.
                SetValue(value ? new AsnSequence(new TLVNode(0x01) { Value = new byte[] { 0xFF } }) : new AsnSequence());
            }
        }
    }
}

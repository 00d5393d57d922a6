/*
 * Holds an X.509 certificate as an editable DER tree. One constructor builds an unsigned template
 * and the other parses and checks existing DER. The properties read or replace fields of
 * tbsCertificate in place, so Binary always encodes the latest state. The private indexer counts
 * fields after the explicit version element, so index 0 is the serial number, 3 the validity and 5
 * the public key info.
 */
using System;
using System.Globalization;
using System.Text;
using AlleLio.Cryptography.X509;

namespace AlleLio.Cryptography
{
    // X.509-v3-Zertifikat: SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }
    public class Certificate
    {
        /// <summary>
        /// The same algorithm identifier is used inside tbsCertificate and as the outer
        /// signatureAlgorithm.
        /// </summary>
        private const string Sha1WithRsa = "1.2.840.113549.1.1.5";

        /// <summary>
        /// This is the outer certificate SEQUENCE, and every property navigates down from it.
        /// </summary>
        private readonly TLVNode i_Root;

        // Vorlage; Zeiten, Namen, Schlüssel und Signatur setzt der Aufrufer
        public Certificate()
        {
            // The template has version [0] with INTEGER 2, meaning v3, serial 0, empty names, two
            // empty UTCTime nodes, rsaEncryption with a BIT STRING that holds only the unused-bits
            // byte, empty extensions, and a signature of just that byte.
            i_Root = new AsnSequence(
                new AsnSequence(
                    new TLVNode(0xA0, new AsnInteger(2)),
                    new AsnInteger(0),
                    AlgorithmIdentifier(Sha1WithRsa),
                    new X509Name(),
                    new AsnSequence(new TLVNode(0x17), new TLVNode(0x17)),
                    new X509Name(),
                    new AsnSequence(AlgorithmIdentifier("1.2.840.113549.1.1.1"), new AsnBitString(new byte[] { 0 })), // rsaEncryption
                    new Extensions()),
                AlgorithmIdentifier(Sha1WithRsa),
                new AsnBitString(new byte[] { 0 }));
            // Both times go through SetTime, which replaces the empty UTCTime nodes with the
            // current time in UTC.
            ValidNotBefore = ValidNotAfter = DateTime.Now;
        }

        public Certificate(byte[] Der)
        {
            i_Root = TLVNode.Create(Der);
            // The counts are checked before indexing. SerialNumber is null when field 0 is not an
            // INTEGER, and the validity needs exactly two children. Any mismatch, like bad DER in
            // Create, ends in FormatException.
            if (i_Root.Tag != 0x30 || i_Root.ChildNodes.Count != 3 || !(i_Root.ChildNodes[2] is AsnBitString) || UnsignedCertificate.ChildNodes.Count < 7
                || UnsignedCertificate.ChildNodes[0].Tag != 0xA0 || SerialNumber == null || this[3].ChildNodes.Count != 2 || !(SubjectPublicKeyInfo.ChildNodes[1] is AsnBitString))
            {
                throw new FormatException("Kein X.509-Zertifikat.");
            }
            // Parsed names are rewrapped as X509Name so that the casts in IssuerName and
            // SubjectName succeed.
            this[2] = new X509Name(this[2]);
            this[4] = new X509Name(this[4]);
        }

        // Felder des tbsCertificate ab der Seriennummer (nach Version [0])
        private TLVNode this[int Index]
        {
            // Index + 1 skips the version, so this[3] is ChildNodes[4], the validity SEQUENCE.
            get => UnsignedCertificate.ChildNodes[Index + 1];
            set => UnsignedCertificate.ChildNodes[Index + 1] = value;
        }

        private static AsnSequence AlgorithmIdentifier(string Oid) => new AsnSequence(new AsnObjectIdentifier(Oid), new AsnNull());

        public AsnInteger SerialNumber { get => this[0] as AsnInteger; set => this[0] = value; }

        public X509Name IssuerName { get => (X509Name)this[2]; set => this[2] = value; }

        public DateTime ValidNotBefore { get => GetTime(0); set => SetTime(0, value); }

        public DateTime ValidNotAfter { get => GetTime(1); set => SetTime(1, value); }

        public X509Name SubjectName { get => (X509Name)this[4]; set => this[4] = value; }

        public TLVNode SubjectPublicKeyInfo => this[5];

        public Extensions Extensions
        {
            set
            {
                // Any existing [3] block is removed first, so only one extensions element remains,
                // always last in tbsCertificate.
                UnsignedCertificate.ChildNodes.RemoveAll(Node => Node.Tag == 0xA3);
                UnsignedCertificate.ChildNodes.Add(value);
            }
        }

        public TLVNode UnsignedCertificate => i_Root.ChildNodes[0];

        public AsnBitString CertificateSignature { get => (AsnBitString)i_Root.ChildNodes[2]; set => i_Root.ChildNodes[2] = value; }

        public byte[] Binary => i_Root.Binary;

        // UTCTime (JJ < 50 -> 20JJ) oder GeneralizedTime
        private DateTime GetTime(int Index)
        {
            TLVNode Node = this[3].ChildNodes[Index];
            string Text = Encoding.ASCII.GetString(Node.Value);
            if (Node.Tag == 0x17)
            {
                // For UTCTime two-digit years, 49 becomes 2049 and 50 becomes 1950, so that one
                // format parses both kinds of time.
                Text = (int.Parse(Text.Substring(0, 2)) < 50 ? "20" : "19") + Text;
            }
            // AssumeUniversal reads the text as UTC, and the result comes back converted to local
            // time.
            return DateTime.ParseExact(Text, "yyyyMMddHHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        private void SetTime(int Index, DateTime Time)
        {
            // Time is converted to UTC and written as UTCTime to whole seconds, so fractions of a
            // second are lost.
            this[3].ChildNodes[Index] = new TLVNode(0x17) { Value = Encoding.ASCII.GetBytes(Time.ToUniversalTime().ToString("yyMMddHHmmss'Z'", CultureInfo.InvariantCulture)) };
        }
    }
}

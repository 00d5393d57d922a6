/*
 * DER nodes for the ASN.1 primitives that the certificate code builds and parses. Each subclass
 * fixes the tag and turns a .NET value into content octets, while TLVNode adds the length and
 * keeps the tree. TLVNode.Read creates these classes by tag while parsing and then overwrites
 * Value, so the constructor arguments it passes are replaced by the parsed content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Math;

namespace AlleLio.Cryptography
{
    public class AsnInteger : TLVNode
    {
        // Value: Zweierkomplement, big-endian
        public AsnInteger(long Number) : base(0x02)
        {
            // BouncyCastle gives the shortest two's complement form: 2 becomes 02, and 128 becomes
            // 00 80 so that the value stays positive.
            Value = BigInteger.ValueOf(Number).ToByteArray();
        }
    }

    public class AsnSequence : TLVNode
    {
        public AsnSequence(params TLVNode[] Nodes) : base(0x30, Nodes) { }
    }

    public class AsnNull : TLVNode
    {
        public AsnNull() : base(0x05) { }
    }

    public class AsnOctetString : VirtualTLVNode
    {
        public AsnOctetString(byte[] Value) : base(0x04, Value) { }
    }

    // Value enthält das führende Byte mit der Anzahl ungenutzter Bits.
    public class AsnBitString : VirtualTLVNode
    {
        public AsnBitString(byte[] Value) : base(0x03, Value) { }
    }

    public class AsnObjectIdentifier : TLVNode
    {
        public AsnObjectIdentifier(string Oid) : base(0x06)
        {
            // Each arc must parse as a long, or long.Parse throws FormatException.
            long[] Arcs = Oid.Split('.').Select(long.Parse).ToArray();
            List<byte> Content = new List<byte>();
            // The loop starts at 1 because arcs 0 and 1 share one subidentifier, for example 1.2
            // gives 42 = 0x2A.
            for (int Index = 1; Index < Arcs.Length; Index++)
            {
                // die ersten beiden Bögen werden zu 40 * X + Y zusammengefasst; Basis 128
                long Arc = Index == 1 ? Arcs[0] * 40 + Arcs[1] : Arcs[Index];
                int Start = Content.Count;
                do
                {
                    // Each byte is inserted at Start, so the most significant 7-bit group ends up
                    // first and only the lowest group, inserted first, lacks the 0x80 continuation
                    // bit: 840 = 6 * 128 + 72 gives 0x86 0x48.
                    Content.Insert(Start, (byte)(Content.Count > Start ? Arc | 0x80 : Arc & 0x7F));
                    Arc >>= 7;
                } while (Arc > 0);
            }
            Value = Content.ToArray();
        }

        public string Oid
        {
            get
            {
                List<long> Arcs = new List<long>();
                long Arc = 0;
                foreach (byte Octet in Value)
                {
                    // Seven bits are collected per octet until an octet below 0x80 closes the arc.
                    Arc = Arc << 7 | (Octet & 0x7FL);
                    if (Octet < 0x80)
                    {
                        Arcs.Add(Arc);
                        Arc = 0;
                    }
                }
                // Values of 80 and above all belong to first arc 2, so 42 decodes to 1.2 and 100
                // decodes to 2.20.
                long First = Math.Min(Arcs[0] / 40, 2);
                Arcs.Insert(1, Arcs[0] - First * 40);
                Arcs[0] = First;
                return string.Join(".", Arcs);
            }
        }
    }

    public class AsnString : TLVNode
    {
        protected AsnString(byte Tag, string Text) : base(Tag)
        {
            // Text is UTF-8 in both directions whatever the tag, which for PrintableString is the
            // same as ASCII because the constructor admits only that set.
            Value = Encoding.UTF8.GetBytes(Text);
        }

        public string Text => Encoding.UTF8.GetString(Value);
    }

    public class AsnUtf8String : AsnString
    {
        public AsnUtf8String(string Text) : base(0x0C, Text) { }
    }

    // Zeichenkette im engsten passenden Typ: PrintableString (den z.B. countryName verlangt), sonst UTF8String
    public class AsnGeneralString : AsnString
    {
        /// <summary>
        /// The pattern is the PrintableString character set, so "DE" gets tag 0x13 and "Müller"
        /// gets 0x0C; an empty string matches and becomes a PrintableString.
        /// </summary>
        public AsnGeneralString(string Text) : base(Regex.IsMatch(Text, @"^[A-Za-z0-9 '()+,\-./:=?]*$") ? (byte)0x13 : (byte)0x0C, Text) { }
    }
}

/*
 * Keeps DER elements as a tree that can be parsed, edited and encoded again. Constructed elements,
 * those with tag bit 0x20, hold only children and compute their content from them. Primitive
 * elements hold raw octets. Binary adds tag and definite length on each call, so an edit anywhere
 * shows in every ancestor's encoding. Parsing accepts single-byte tags and up to three length
 * octets, and gives known universal tags their typed Asn classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlleLio.Cryptography
{
    // DER-Element als Baum; Binary wird immer aus dem aktuellen Baum berechnet.
    public class TLVNode
    {
        /// <summary>
        /// Only primitive elements use this field; constructed ones always derive their content
        /// from ChildNodes.
        /// </summary>
        private byte[] i_Value = new byte[0];

        public TLVNode(byte Tag, params TLVNode[] Nodes)
        {
            this.Tag = Tag;
            // Children are encoded only when the tag has bit 0x20, as 0x30, 0xA0 and 0xA3 do.
            ChildNodes.AddRange(Nodes);
        }

        public byte Tag { get; }

        public List<TLVNode> ChildNodes { get; } = new List<TLVNode>();

        private bool Constructed => (Tag & 0x20) != 0;

        // Inhaltsoktette; bei zusammengesetzten Elementen die Kodierung der Kinder
        public byte[] Value
        {
            get => Constructed ? ChildNodes.SelectMany(Node => Node.Binary).ToArray() : i_Value;
            set
            {
                // For a primitive tag the loop condition fails before value.Length is read, so a
                // null value is accepted, as Read's null arguments need. For a constructed tag the
                // bytes are parsed into fresh children.
                if (!Constructed)
                {
                    i_Value = value;
                }
                ChildNodes.Clear();
                for (int Pos = 0; Constructed && Pos < value.Length;)
                {
                    // Malformed nested content throws FormatException or IndexOutOfRangeException
                    // from Read.
                    ChildNodes.Add(Read(value, ref Pos));
                }
            }
        }

        public byte[] Binary
        {
            get
            {
                byte[] Content = Value;
                List<byte> Rc = new List<byte>();
                // Langform: 0x80 | Anzahl der Längenbytes
                for (int Length = Content.Length > 0x7F ? Content.Length : 0; Length > 0; Length >>= 8)
                {
                    Rc.Insert(0, (byte)Length);
                }
                Rc.Insert(0, (byte)(Rc.Count > 0 ? 0x80 | Rc.Count : Content.Length));
                Rc.Insert(0, Tag);
                Rc.AddRange(Content);
                return Rc.ToArray();
            }
        }

        public static TLVNode Create(byte[] Der)
        {
            int Pos = 0;
            try
            {
                TLVNode Rc = Read(Der, ref Pos);
                // Bytes left after the first element make the input invalid.
                if (Pos == Der.Length)
                {
                    return Rc;
                }
            }
            catch (IndexOutOfRangeException) { } // Daten zu kurz
            throw new FormatException("Ungültige DER-Daten.");
        }

        private static TLVNode Read(byte[] Der, ref int Pos)
        {
            byte Tag = Der[Pos++];
            int Length = Der[Pos++];
            // High tag numbers, indefinite length 0x80 and more than three length octets are
            // rejected, which keeps Length within int.
            if ((Tag & 0x1F) == 0x1F || Length == 0x80 || Length > 0x83)
            {
                throw new FormatException("Nicht unterstütztes DER-Element.");
            }
            if (Length > 0x80)
            {
                int Count = Length & 0x7F;
                for (Length = 0; Count > 0; Count--)
                {
                    Length = Length << 8 | Der[Pos++];
                }
            }
            // This catches declared lengths longer than the remaining bytes before any copying.
            if (Length > Der.Length - Pos)
            {
                throw new FormatException("DER-Länge überschreitet die Daten.");
            }

            // Universal tags get their typed classes, with 0x13 becoming AsnGeneralString; others
            // such as 0x17 or 0xA0 stay plain TLVNode.
            TLVNode Node = Tag switch
            {
                0x02 => new AsnInteger(0),
                0x03 => new AsnBitString(null),
                0x04 => new AsnOctetString(null),
                0x05 => new AsnNull(),
                0x06 => new AsnObjectIdentifier("0.0"),
                0x0C => new AsnUtf8String(""),
                0x13 => new AsnGeneralString(""),
                0x30 => new AsnSequence(),
                _ => new TLVNode(Tag)
            };
            byte[] Content = new byte[Length];
            Array.Copy(Der, Pos, Content, 0, Length);
            Pos += Length;
            // Setting Value replaces what the constructor set; for a SEQUENCE it recursively
            // parses the children.
            Node.Value = Content;
            return Node;
        }
    }

    // Primitives Element, dessen Inhalt unverändert gehalten wird (z.B. DER im BIT STRING).
    public class VirtualTLVNode : TLVNode
    {
        /// <summary>
        /// BIT and OCTET STRING tags are primitive, so DER nested inside them stays as bytes until
        /// TLVNode.Create parses it, as RsaProvider does with the key.
        /// </summary>
        public VirtualTLVNode(byte Tag, byte[] Value) : base(Tag)
        {
            this.Value = Value;
        }
    }
}

/*
 * Handles PKCS#1 v1.5 type 1 blocks in both directions. Pkcs1Padding builds a block around a value
 * for a given length. RsaProvider.Decrypt applies the public key to a signature, checks the block
 * and returns the enclosed DigestInfo that XiVerifier parses.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Math;

namespace AlleLio.Cryptography
{
    // PKCS#1-v1.5-Block Typ 1 ohne führendes 0x00: 0x01, 0xFF..., 0x00, Value
    public class Pkcs1Padding
    {
        /// <summary>
        /// This is the total block length in bytes that PaddedValue produces.
        /// </summary>
        private readonly int i_Length;

        public Pkcs1Padding(byte[] Value, int Length)
        {
            this.Value = Value;
            i_Length = Length;
        }

        public byte[] Value { get; set; }

        public byte[] PaddedValue
        {
            get
            {
                // mindestens 8 Füllbytes
                if (Value.Length > i_Length - 10)
                {
                    throw new ArgumentException("Wert zu lang für die Blocklänge.");
                }
                byte[] Rc = new byte[i_Length];
                Rc[0] = 0x01;
                // The 0xFF bytes run up to just before the value; the separator byte keeps the
                // array's initial 0. With length 127 and 117 bytes, indices 1 to 8 are 0xFF and
                // index 9 is 0.
                for (int Index = 1; Index < i_Length - Value.Length - 1; Index++)
                {
                    Rc[Index] = 0xFF;
                }
                Value.CopyTo(Rc, i_Length - Value.Length);
                return Rc;
            }
        }
    }

    public static class RsaProvider
    {
        // s^e mod n mit dem öffentlichen Schlüssel, Rückgabe: DigestInfo (DER) ohne PKCS#1-Padding
        public static byte[] Decrypt(byte[] Signature, TLVNode SubjectPublicKeyInfo)
        {
            // The first BIT STRING byte counts unused bits, and the rest is the RSAPublicKey DER
            // with modulus and exponent.
            byte[] KeyBlob = SubjectPublicKeyInfo.ChildNodes[1].Value;
            TLVNode RsaPublicKey = TLVNode.Create(KeyBlob.Skip(1).ToArray());
            // DER INTEGER content is two's complement, as this BigInteger constructor expects, so
            // a leading 00 keeps the modulus positive.
            BigInteger Modulus = new BigInteger(RsaPublicKey.ChildNodes[0].Value);
            BigInteger Exponent = new BigInteger(RsaPublicKey.ChildNodes[1].Value);
            // Signature bytes are read as unsigned, and the value must be below the modulus for
            // RSA to apply.
            BigInteger Value = new BigInteger(1, Signature);
            if (Value.CompareTo(Modulus) >= 0)
            {
                throw new KeyException("Signatur passt nicht zum Schlüssel.");
            }

            // EM = 0x00 0x01 FF.. 0x00 T; das führende 0x00 fehlt in der vorzeichenlosen Darstellung
            byte[] Block = Value.ModPow(Exponent, Modulus).ToByteArrayUnsigned();
            int Separator = Array.IndexOf(Block, (byte)0);
            // The expected length is the modulus byte count minus one, for example 255 for 2048
            // bits. Separator is the first zero byte, so index 9 or later guarantees at least
            // eight 0xFF bytes, and all bytes before it are checked to be 0xFF.
            if (Block.Length != (Modulus.BitLength + 7) / 8 - 1 || Block[0] != 0x01 || Separator < 9 || Block.Skip(1).Take(Separator - 1).Any(Octet => Octet != 0xFF))
            {
                throw new KeyException("Ungültiges PKCS#1-Padding.");
            }
            // Everything after the separator is returned, namely the DER-encoded DigestInfo.
            return Block.Skip(Separator + 1).ToArray();
        }
    }
}

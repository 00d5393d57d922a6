/*
 * Verifies PKCS#1 v1.5 RSA signatures against a certificate. RsaProvider.Decrypt opens the
 * signature with the public key, the recovered DigestInfo is parsed, the data is hashed with the
 * algorithm it names, and both hashes are compared.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace AlleLio.Cryptography
{
    public static class XiVerifier
    {
        // DigestInfo ::= SEQUENCE { SEQUENCE { OID, NULL }, OCTET STRING }
        public static byte[] ComputeHash(byte[] Data, TLVNode DigestInfo)
        {
            string Oid = ((AsnObjectIdentifier)DigestInfo.ChildNodes[0].ChildNodes[0]).Oid;
            // Only SHA-1 and SHA-256 OIDs are accepted, and any other OID throws KeyException.
            using (HashAlgorithm Algorithm = Oid == "1.3.14.3.2.26" ? SHA1.Create()
                : Oid == "2.16.840.1.101.3.4.2.1" ? (HashAlgorithm)SHA256.Create()
                : throw new KeyException("Hash-Algorithmus nicht unterstützt: " + Oid))
            {
                return Algorithm.ComputeHash(Data);
            }
        }

        public static bool VerifyHash(byte[] Data, TLVNode DigestInfo, out byte[] Hash)
        {
            Hash = ComputeHash(Data, DigestInfo);
            // The computed hash must match the OCTET STRING content byte for byte.
            return Hash.SequenceEqual(DigestInfo.ChildNodes[1].Value);
        }

        public static void VerifySignature(byte[] Data, byte[] Signature, Certificate Signer)
        {
            try
            {
                // Listed failure types and a hash mismatch both end in one KeyException; other
                // exception types pass through unchanged.
                if (VerifyHash(Data, TLVNode.Create(RsaProvider.Decrypt(Signature, Signer.SubjectPublicKeyInfo)), out _))
                {
                    return;
                }
            }
            catch (Exception E) when (E is KeyException || E is FormatException || E is InvalidCastException || E is ArgumentException) { }
            throw new KeyException("Signatur fehlerhaft.");
        }
    }
}

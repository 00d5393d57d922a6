/*
 * Checks that AccountClient.CreateCertificate returns a self-signed X.509 certificate together
 * with a PKCS#12 that holds the matching RSA key, which is verified with Bouncy Castle. It also
 * checks that InstallCertificate puts into the current user's store a key that can sign, and that
 * AccountInit rejects bytes it cannot parse. The last test covers how the library's DER classes
 * encode long lengths, signed integers and object identifiers. These tests do not use the StandIn
 * fixture.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlleLio.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;

namespace AlleLio.LexClient.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void CreateCertificate_IsSelfSignedWithTheKeyOfItsPkcs12()
        {
            // X.509 times hold whole seconds, so a NotBefore truncated from now can fall just
            // before an unrounded now. One second of slack covers that.
            DateTime Before = DateTime.UtcNow.AddSeconds(-1);
            CertificateAndKey Key = new AccountClient().CreateCertificate("Mustermann", "Hans", "geheim");

            Org.BouncyCastle.X509.X509Certificate Parsed = new X509CertificateParser().ReadCertificate(Key.Certificate);
            // Verify throws unless the signature checks against the certificate's own public key.
            Parsed.Verify(Parsed.GetPublicKey());
            Assert.Equal("CN=Mustermann Hans,O=Tallatix-Kunde,C=DE", Parsed.SubjectDN.ToString());
            Assert.InRange(Parsed.NotBefore, Before, DateTime.UtcNow);
            // The window is ±0.01 days, about 14.4 minutes, around the expected span of 1138.7
            // days.
            Assert.InRange((Parsed.NotAfter - Parsed.NotBefore).TotalDays, 1138.69, 1138.71);

            Pkcs12Store Store = new Pkcs12StoreBuilder().Build();
            Store.Load(new MemoryStream(Key.PKCS12), "geheim".ToCharArray());
            // Single requires exactly one alias in the PKCS#12, and the cast fails unless its key
            // is an RSA CRT private key.
            RsaPrivateCrtKeyParameters PrivateKey = (RsaPrivateCrtKeyParameters)Store.GetKey(Store.Aliases.Cast<string>().Single()).Key;
            // Equal moduli tie the private key in the PKCS#12 to the certificate's public key.
            Assert.Equal(((RsaKeyParameters)Parsed.GetPublicKey()).Modulus, PrivateKey.Modulus);

            // Parsing the DER with the library's Certificate class and reading Binary must give
            // back the same bytes.
            Assert.Equal(Key.Certificate, new Certificate(Key.Certificate).Binary);
        }

        [Fact]
        public void InstallCertificate_LeavesCertificateAndUsableKeyInTheStore()
        {
            AccountClient Client = new AccountClient();
            CertificateAndKey Key = Client.CreateCertificate("Muster", "Erika", "geheim");
            string Pkcs12File = Path.GetTempFileName();
            File.WriteAllBytes(Pkcs12File, Key.PKCS12);

            // The wrong password has to fail with a CryptographicException before the correct
            // install succeeds.
            Assert.ThrowsAny<CryptographicException>(() => Client.InstallCertificate(Pkcs12File, "falsch", false));
            Client.InstallCertificate(Pkcs12File, "geheim", false);

            X509Store Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            Store.Open(OpenFlags.ReadOnly);
            // Passing false for validOnly finds the certificate by thumbprint even though it is
            // self-signed and not trusted.
            Assert.Single(Store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(Key.Certificate).Thumbprint, false));

            Certificate Certificate = new Certificate(Key.Certificate);
            byte[] Data = { 1, 2, 3 };
            // The test signs with the key taken from the store and verifies with the certificate.
            // This shows the private key was installed, not only the certificate.
            XiVerifier.VerifySignature(Data, XiSigner.Sign(Data, XiSigner.KeyFromStore(Certificate)), Certificate);
        }

        [Fact]
        public void AccountInit_WithBytesThatAreNoCertificate_Throws()
        {
            Exception E = Assert.Throws<Exception>(() => new AccountClient().AccountInit("http://127.0.0.1:1/", "A", new byte[] { 1, 2, 3 }));
            // The exact message shows that the three bytes fail at certificate parsing.
            Assert.Equal("Could not parse certificate.", E.Message);
        }

        [Fact]
        public void Der_EncodesLongLengthsSignBytesAndOids()
        {
            byte[] Long = new AsnOctetString(new byte[300]).Binary;
            // A length of 300 needs the long form. 0x82 says two length bytes follow, and 0x01
            // 0x2C is 300.
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, Long.Take(4));
            Assert.Equal(300, TLVNode.Create(Long).Value.Length);

            // In one byte, 0x80 reads as negative, so 128 gets a leading 0x00. -128 fits as 0x80
            // alone.
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, new AsnInteger(128).Binary);
            Assert.Equal(new byte[] { 0x02, 0x01, 0x80 }, new AsnInteger(-128).Binary);

            byte[] Oid = new AsnObjectIdentifier("1.2.840.113549.1.1.5").Binary;
            // The first two arcs pack as 1*40+2 = 0x2A. Later arcs use base 128, with the high bit
            // set on every byte but the last. For example, 840 = 6*128+72 gives 0x86 0x48.
            Assert.Equal(new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x05 }, Oid);
            // The cast succeeds only if TLVNode.Create returns an AsnObjectIdentifier for these
            // bytes. Decoding it must restore the dotted string.
            Assert.Equal("1.2.840.113549.1.1.5", ((AsnObjectIdentifier)TLVNode.Create(Oid)).Oid);
        }
    }
}

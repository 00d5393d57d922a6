/*
 * Supplies RSA keys and signs data with SHA-256. A key comes either from a PKCS#12 with an empty
 * password, read with BouncyCastle, or from the key container named by the certificate thumbprint,
 * as CertificateStore.ImportInStore fills it. Initialize picks the current user or machine store
 * in static state, which every later KeyFromStore call shares.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace AlleLio.Cryptography
{
    /// <summary>Signs with the account's RSA key, from a PKCS#12 or from the certificate store.</summary>
    public static class XiSigner
    {
        /// <summary>
        /// The current user store is used unless Initialize asks for the machine store.
        /// </summary>
        private static StoreLocation i_StoreLocation = StoreLocation.CurrentUser;

        public static void Initialize(bool CurrentUser)
        {
            i_StoreLocation = CurrentUser ? StoreLocation.CurrentUser : StoreLocation.LocalMachine;
        }

        public static byte[] Sign(byte[] Data, RSACryptoServiceProvider Key)
        {
            // RSACryptoServiceProvider.SignData gives a PKCS#1 v1.5 signature over the SHA-256
            // hash.
            return Key.SignData(Data, "SHA256");
        }

        // Schlüssel aus einem PKCS#12 ohne Passwort
        public static RSACryptoServiceProvider KeyFromPkcs12(byte[] Pkcs12)
        {
            try
            {
                Pkcs12Store Store = new Pkcs12StoreBuilder().Build();
                // An empty char array is the password, so protected files fail and are reported
                // below.
                Store.Load(new MemoryStream(Pkcs12), new char[0]);
                // First throws when no alias holds a key, and the catch turns that into
                // NoPrivateKeyException.
                string Alias = Store.Aliases.Cast<string>().First(A => Store.IsKeyEntry(A));
                RSACryptoServiceProvider Key = new RSACryptoServiceProvider();
                // A key that is not an RSA CRT key fails this cast and is reported the same way.
                Key.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)Store.GetKey(Alias).Key));
                return Key;
            }
            catch (Exception E)
            {
                throw new NoPrivateKeyException("Kein privater Schlüssel im PKCS#12: " + E.Message);
            }
        }

        // Schlüssel zum Zertifikat aus dem Zertifikatsspeicher (Container = Fingerabdruck, siehe CertificateStore)
        public static RSACryptoServiceProvider KeyFromStore(Certificate Certificate)
        {
            // The SHA-1 thumbprint of the DER is the key shared with the store and with the key
            // container name.
            string Thumbprint = new X509Certificate2(Certificate.Binary).Thumbprint;
            X509Store Store = new X509Store(StoreName.My, i_StoreLocation);
            Store.Open(OpenFlags.ReadOnly);
            try
            {
                // The certificate is checked first, so a missing certificate is reported
                // separately from a missing key; the finally closes the store either way.
                if (Store.Certificates.Find(X509FindType.FindByThumbprint, Thumbprint, false).Count == 0)
                {
                    throw new CertificateNotInStoreException("Zertifikat " + Thumbprint + " nicht im Speicher.");
                }
            }
            finally
            {
                Store.Close();
            }
            CspParameters Parameters = CertificateStore.KeyContainer(Thumbprint, i_StoreLocation);
            // UseExistingKey makes the constructor throw on an empty container instead of quietly
            // creating a new key.
            Parameters.Flags |= CspProviderFlags.UseExistingKey;
            try
            {
                return new RSACryptoServiceProvider(Parameters);
            }
            catch (CryptographicException E)
            {
                throw new NoPrivateKeyException("Kein privater Schlüssel zu Zertifikat " + Thumbprint + ": " + E.Message);
            }
        }
    }
}

using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AlleLio.Cryptography
{
    public static class CertificateStore
    {
        // Zertifikat und privaten Schlüssel aus einer PKCS#12-Datei in den Speicher übernehmen
        public static void ImportInStore(StoreLocation Location, StoreName Name, string PKCS12Filename, string PKCS12Password, X509KeyStorageFlags Flags)
        {
            X509Certificate2 Certificate = new X509Certificate2(PKCS12Filename, PKCS12Password, Flags | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            // Unter Mono behält der Speicher nur das Zertifikat: Schlüssel im Container mit dem Fingerabdruck ablegen
            RSACryptoServiceProvider Key = new RSACryptoServiceProvider(KeyContainer(Certificate.Thumbprint, Location));
            Key.ImportParameters(((RSA)Certificate.PrivateKey).ExportParameters(true));
            Key.PersistKeyInCsp = true; // erst nach dem Import, sonst speichert Mono einen neu erzeugten Schlüssel

            X509Store Store = new X509Store(Name, Location);
            Store.Open(OpenFlags.ReadWrite);
            // Mono hält Zertifikate mit gleichem Aussteller und gleicher Seriennummer für gleich und ließe das neue weg
            foreach (X509Certificate2 Old in Store.Certificates.Cast<X509Certificate2>().Where(Old => Old.Equals(Certificate)).ToList())
            {
                Store.Remove(Old);
            }
            Store.Add(Certificate);
            Store.Close();
        }

        // Schlüsselcontainer zum Zertifikat: Name = Fingerabdruck, Maschinenspeicher wie der Zertifikatsspeicher
        internal static CspParameters KeyContainer(string Thumbprint, StoreLocation Location)
        {
            CspParameters Parameters = new CspParameters { KeyContainerName = Thumbprint };
            if (Location == StoreLocation.LocalMachine)
            {
                Parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            }
            return Parameters;
        }
    }
}

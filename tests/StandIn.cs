/*
 * Runs one StandInServer for the whole test collection, started on a free loopback port and
 * stopped when xUnit disposes the fixture. It also offers helpers that create accounts and invoice
 * clients on that server. NewInvoiceClient builds on NewAccount, which builds on NewRequest, so
 * every invoice client works against a fresh account whose certificate is in the current user's
 * store. Parallel test runs are switched off for the assembly, so tests run one at a time against
 * the shared server and store.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AlleLio.LexClient;
using AlleLio.LexServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlleLio.LexClient.Tests
{
    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    /// <summary>The stand-in server on a free loopback port, and accounts on it made through AccountClient.</summary>
    public class StandIn : IDisposable
    {
        public readonly StandInServer Server;

        public StandIn()
        {
            Server = new StandInServer(FreePort());
            Server.Start();
        }

        public string Url => Server.Url;

        public static int FreePort()
        {
            // Port 0 asks the OS for any free port, and the listener is stopped so the server can
            // bind to the port it reported.
            TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        public AccountCreateRequest NewRequest(CertificateAndKey Key)
        {
            // A new GUID in the AccountID keeps the accounts of separate tests and runs apart on
            // the server.
            AccountCreateRequest Request = new AccountCreateRequest { AccountID = "Test-" + Guid.NewGuid().ToString("N"), DatabaseGuid = Guid.NewGuid(), Product = "Lexware faktura", Certificate = Key.Certificate };
            Request.AccountData.Name = "Mustermann";
            Request.AccountData.FirstName = "Hans";
            return Request;
        }

        // Konto anlegen; signiert wird mit dem PKCS#12 oder, mit InStore, aus dem Zertifikatsspeicher
        public AccountClient NewAccount(out CertificateAndKey Key, out string AccountID, bool InStore = false)
        {
            AccountClient Client = new AccountClient();
            // Installing into the store uses the password given here. Otherwise the PKCS#12 gets
            // an empty password.
            Key = Client.CreateCertificate("Mustermann", "Hans", InStore ? "geheim" : "");
            AccountCreateRequest Request = NewRequest(Key);
            // The first AccountInit takes only the URL, which is enough for AccountCreate. Once
            // the account exists, the client is initialized again with its ID and certificate.
            Client.AccountInit(Url);
            Client.AccountCreate(Request);
            AccountID = Request.AccountID;
            if (InStore)
            {
                string Pkcs12File = Path.GetTempFileName();
                File.WriteAllBytes(Pkcs12File, Key.PKCS12);
                Client.InstallCertificate(Pkcs12File, "geheim", false);
                // The temporary PKCS#12 file is deleted once the install has read it.
                File.Delete(Pkcs12File);
            }
            Client.AccountInit(Url, AccountID, Key.Certificate, InStore ? null : Key.PKCS12);
            return Client;
        }

        public InvoiceClient NewInvoiceClient(bool Activate, out AccountClient Account)
        {
            // InStore is always true here, because InvoiceClient.Init gets only the certificate
            // and needs the key from the store.
            Account = NewAccount(out CertificateAndKey Key, out string AccountID, true);
            if (Activate)
            {
                Account.AccountAuthenticationCall("+49 761 1234567");
                // SpokenCode reads from the server the code it holds for this account, which
                // AccountActivate needs after AccountAuthenticationCall.
                Account.AccountActivate(Server.SpokenCode(AccountID));
            }
            InvoiceClient Client = new InvoiceClient();
            // The client name and version passed here are what InvoiceTests later finds in the
            // booking.
            Client.Init(Url, AccountID, Key.Certificate, Guid.NewGuid(), "Musterhandel", "2027", "Test");
            return Client;
        }

        public void Dispose()
        {
            // The server stops only when the whole collection is done, since every test shares it.
            Server.Stop();
        }
    }
}

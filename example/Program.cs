// Example: an account and one invoice through AccountClient and InvoiceClient, against the stand-in server.
// mono example/bin/Debug/net48/Example.exe http://127.0.0.1:8080/ rechnung.pdf
using System;
using System.IO;
using AlleLio.Invoice;
using AlleLio.LexClient;

namespace AlleLio.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are needed, the server URL and the PDF path; anything else
            // prints the usage line and ends with exit code 1, the same code as a failure further
            // on.
            if (args.Length != 2)
            {
                Console.WriteLine("Aufruf: Example.exe URL PDF-Datei");
                return 1;
            }
            try
            {
                string URL = args[0];
                byte[] Pdf = File.ReadAllBytes(args[1]);
                string AccountID = "Beispiel-" + Guid.NewGuid().ToString("N").Substring(0, 8);

                // Zertifikat erzeugen und in den Speicher des Benutzers legen
                AccountClient Account = new AccountClient();
                CertificateAndKey Key = Account.CreateCertificate("Mustermann", "Hans", "geheim");
                string Pkcs12File = Path.GetTempFileName();
                File.WriteAllBytes(Pkcs12File, Key.PKCS12);
                Account.InstallCertificate(Pkcs12File, "geheim", false);
                // The temporary file holds the private key with its password, so it is removed as
                // soon as InstallCertificate has read it by name.
                File.Delete(Pkcs12File);

                AccountCreateRequest Request = new AccountCreateRequest { AccountID = AccountID, DatabaseGuid = Guid.NewGuid(), Product = "Lexware faktura", Certificate = Key.Certificate };
                Request.AccountData.Name = "Mustermann";
                Request.AccountData.FirstName = "Hans";
                Request.AccountData.Email = "hans.mustermann@musterhandel.example";
                Account.AccountInit(URL);
                Account.AccountCreate(Request);
                Console.WriteLine("Konto " + AccountID + " angelegt.");

                Account.AccountInit(URL, AccountID, Key.Certificate);
                Account.AccountAuthenticationCall("+49 761 1234567");
                Console.Write("Aktivierungscode (vom Stand-in gesprochen): ");
                Account.AccountActivate(Console.ReadLine());

                InvoiceClient Invoice = new InvoiceClient();
                Invoice.Init(URL, AccountID, Key.Certificate, Guid.NewGuid(), "Musterhandel", "2027", "Beispiel");
                Guid Job = Invoice.InvoiceSend(Pdf, "rechnung@musterhandel.example", "kunde@example.org", "Ihre Rechnung", "Anbei Ihre Rechnung.",
                    Path.GetFileName(args[1]), ContentType.TextPlain);
                InvoiceGetStatusResponse Status = Invoice.InvoiceGetStatus(Job);
                Console.WriteLine("Rechnung " + Job + ": " + Status.InvoiceStatus + ", " + Status.DeliveryType + " " + Status.DeliveryTime
                    + ", signiertes PDF " + Status.SignedPDFInvoice.Length + " Bytes. " + Status.Protocol);
                Invoice.InvoiceSaved(Job);

                foreach (AccountBookings.BookingsRow Row in Account.AccountGetBookings(new AccountGetBookingsRequest()).Bookings.Rows)
                {
                    Console.WriteLine("Buchung: " + Row.Time + " " + Row.Client + " " + Row.Version + " " + Row.PDFAttachmentName + " " + Row.EInvoiceGuid + " von " + Row.IP);
                }
                return 0;
            }
            catch (Exception E)
            {
                // Any failure ends here, including an exception the service sent back inside its
                // signed reply. Only the exception's type name and message are printed.
                Console.WriteLine(E.GetType().Name + ": " + E.Message);
                return 1;
            }
        }
    }
}

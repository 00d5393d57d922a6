/*
 * Runs InvoiceClient against the server of the shared StandIn fixture. Each test gets a fresh
 * account whose certificate is installed in the current user's store. The test sends a short PDF
 * and checks what comes back through the status calls and the account bookings. The tests cover
 * signing and booking, delivery of an invoice XML with attachments, the saved and canceled status
 * changes, and the exceptions for an unactivated account and for a certificate missing from the
 * store.
 */
using System;
using System.Linq;
using AlleLio.Invoice;
using AlleLio.Lexware;
using AlleLio.Processing;
using AlleLio.Tix.Exceptions;
using Xunit;

namespace AlleLio.LexClient.Tests
{
    /// <summary>
    /// The collection gives every test the one shared StandIn instance through the constructor.
    /// </summary>
    [Collection("StandIn")]
    public class InvoiceTests
    {
        private static readonly byte[] Pdf = { 0x25, 0x50, 0x44, 0x46, 0x2D, 0x31, 0x2E, 0x34 };
        private readonly StandIn i_StandIn;

        public InvoiceTests(StandIn StandIn)
        {
            i_StandIn = StandIn;
        }

        private static Guid Send(InvoiceClient Client)
        {
            return Client.InvoiceSend(Pdf, "rechnung@musterhandel.example", "kunde@example.org", "Rechnung", "Anbei", "Re-4711.pdf", ContentType.TextPlain);
        }

        [Fact]
        public void InvoiceSend_IsSignedAndBooked()
        {
            // Passing true activates the account first, and the AccountClient is kept so its
            // bookings can be read.
            InvoiceClient Client = i_StandIn.NewInvoiceClient(true, out AccountClient Account);
            Guid Job = Send(Client);

            InvoiceGetStatusResponse Status = Client.InvoiceGetStatus(Job);
            Assert.Equal(InvoiceStatus.JobStatusSigned, Status.InvoiceStatus);
            Assert.Equal(Pdf, Status.SignedPDFInvoice);
            // The WithoutPDF variant must leave SignedPDFInvoice null for the same job.
            Assert.Null(Client.InvoiceGetStatusWithoutPDF(Job).SignedPDFInvoice);

            // Because each test uses a new account, Single requires exactly one booking after one
            // send.
            AccountBookings.BookingsRow Booking = Account.AccountGetBookings(new AccountGetBookingsRequest()).Bookings.Rows.Cast<AccountBookings.BookingsRow>().Single();
            Assert.Equal(Job, Booking.EInvoiceGuid);
            // The client name and version come from the values StandIn.NewInvoiceClient passes to
            // Init. The IP is the loopback address the request came from.
            Assert.Equal("Musterhandel", Booking.Client);
            Assert.Equal("2027", Booking.Version);
            Assert.Equal("Re-4711.pdf", Booking.PDFAttachmentName);
            Assert.Equal("127.0.0.1", Booking.IP);

            // Another send makes no new serializer assembly
            int Assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            Send(Client);
            Assert.Equal(Assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Fact]
        public void InvoiceSend_WithInvoiceXmlAndAttachments_DeliversAll()
        {
            InvoiceClient Client = i_StandIn.NewInvoiceClient(true, out _);
            InvoiceOptions Options = new InvoiceOptions { GenerateMetadataConversion = MetadataConversionProfile.NoMetadataConversion };
            Attachment[] Attachments = { new Attachment { Name = "AGB.pdf", Content = Pdf } };
            Guid Job = Client.InvoiceSend(Pdf, "rechnung@musterhandel.example", "kunde@example.org", "buchhaltung@musterhandel.example", "Rechnung", "<p>Anbei</p>",
                "Re-4712.pdf", "<Invoice/>", Attachments, ContentType.HTML, Options);
            // The protocol must end with the PDF name, then dummy.xml, then the attachment names
            // in the order given.
            Assert.EndsWith("Re-4712.pdf, dummy.xml, AGB.pdf", Client.InvoiceGetStatus(Job).Protocol);
        }

        [Fact]
        public void InvoiceSavedAndCancel_FollowTheStatus()
        {
            InvoiceClient Client = i_StandIn.NewInvoiceClient(true, out _);
            Guid Job = Send(Client);
            Client.InvoiceSaved(Job);
            // InvoiceSaved moves a signed job to the saved status.
            Assert.Equal(InvoiceStatus.JobStatusSaved, Client.InvoiceGetStatus(Job).InvoiceStatus);

            Client.InvoiceCancel(Job);
            Assert.Equal(InvoiceStatus.JobStatusCanceled, Client.InvoiceGetStatus(Job).InvoiceStatus);
            // A canceled job accepts neither a second cancel nor a save. A job id the server never
            // issued gives NoEInvoiceIDException instead.
            Assert.Throws<StatusChangeException>(() => Client.InvoiceCancel(Job));
            Assert.Throws<StatusChangeException>(() => Client.InvoiceSaved(Job));
            Assert.Throws<NoEInvoiceIDException>(() => Client.InvoiceSaved(Guid.NewGuid()));
        }

        [Fact]
        public void InvoiceSend_BeforeActivation_IsNotAuthorized()
        {
            InvoiceClient Client = i_StandIn.NewInvoiceClient(false, out _);
            // Without AccountAuthenticationCall and AccountActivate, the account exists but
            // sending is refused.
            Assert.Throws<AccountNotAutorizedException>(() => Send(Client));
        }

        [Fact]
        public void InvoiceSend_WithCertificateNotInStore_Throws()
        {
            InvoiceClient Client = new InvoiceClient();
            // The certificate is created but never installed, and Init takes no PKCS#12. The send
            // therefore fails when it looks for the key in the store.
            Client.Init(i_StandIn.Url, "Test-fremd", new AccountClient().CreateCertificate("Nicht", "Installiert", "").Certificate, Guid.NewGuid(), "Musterhandel", "2027", "Test");
            Assert.Throws<CertificateStoreException>(() => Send(Client));
        }
    }
}

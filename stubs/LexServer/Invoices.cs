// Stand-in for the AlleLio XiMessenger service's Lex invoice jobs. Signing the PDF and delivering it belong to
// a signing service and a mail server: the stand-in marks the job signed and delivered and sends nothing.
using System;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Xml.Linq;
using AlleLio.Cryptography;
using AlleLio.Delivery;
using AlleLio.Exceptions;
using AlleLio.Invoice;
using AlleLio.LexClient;
using AlleLio.Lexware;

namespace AlleLio.LexServer
{
    public partial class StandInServer
    {
        private class Job
        {
            public Guid JobGuid;
            public SendInvoice Invoice;
            public LexRemark Remark;
            public InvoiceStatus Status;
            public DateTime RequestTime;
            public DateTime CancelingTime;
            public string IP;
        }

        // Fehler unter dem Typnamen des echten Dienstes
        private class ServiceException : Exception
        {
            public string Type;

            public ServiceException(string Type, string Message) : base(Message)
            {
                this.Type = Type;
            }
        }

        [WebMethod]
        public string Request(string AccountID, string Service, string Xml, byte[] Signature)
        {
            try
            {
                Account Account;
                if (AccountID == null || !i_Accounts.TryGetValue(AccountID, out Account))
                {
                    throw new ServiceException("AlleLio.Lexware.NoAccountIDException", "Konto " + AccountID + " unbekannt.");
                }
                XiVerifier.VerifySignature(Encoding.UTF8.GetBytes(Service + Xml), Signature, Account.Certificate);
                NotCanceled(Account);

                switch (Service)
                {
                    case "AlleLio_LexSendInvoice":
                        return Send(Account, XmlText.Read<SendInvoice>(Xml));
                    case "AlleLio_LexGetStatus":
                        return Status(FindJob(Account, Xml), bool.Parse(XElement.Parse(Xml).Element("ReturnPdf").Value));
                    case "AlleLio_LexSaved":
                        Job Job = FindJob(Account, Xml);
                        ChangeStatus(Job, Job.Status == InvoiceStatus.JobStatusSigned, InvoiceStatus.JobStatusSaved);
                        return "";
                    case "AlleLio_LexCancel":
                        Job = FindJob(Account, Xml);
                        ChangeStatus(Job, Job.Status != InvoiceStatus.JobStatusCanceled, InvoiceStatus.JobStatusCanceled);
                        Job.CancelingTime = DateTime.Now;
                        return "";
                    default:
                        return "ERROR: unbekannter Dienst " + Service;
                }
            }
            catch (Exception E)
            {
                ExceptionStruct Struct = new ExceptionStruct { Type = (E as ServiceException)?.Type ?? E.GetType().FullName, Message = E.Message };
                return XmlText.Write(new ExceptionXML { ExceptionStruct = Struct });
            }
        }

        private string Send(Account Account, SendInvoice Invoice)
        {
            if (!Account.Status.Authenticated)
            {
                throw new ServiceException("AlleLio.XiUniversalConnector.AutorizationException", "Konto " + Account.AccountID + " ist nicht authentifiziert.");
            }
            Job Job = new Job
            {
                JobGuid = Guid.NewGuid(),
                Invoice = Invoice,
                Remark = XmlText.Read<LexRemark>(Invoice.Remark.First(R => R.Key == "LexRemark").Value),
                Status = InvoiceStatus.JobStatusSigned,
                RequestTime = DateTime.Now,
                IP = i_CallerIP
            };
            Account.Jobs.Add(Job);
            Console.WriteLine("Rechnung " + Job.JobGuid + " signiert, per E-Mail an " + Invoice.Email.Header.To + " (Stand-in: nichts versendet)");
            return "<JobGuid>" + Job.JobGuid + "</JobGuid>";
        }

        private static Job FindJob(Account Account, string Xml)
        {
            string JobGuid = XElement.Parse(Xml).DescendantsAndSelf("JobGuid").First().Value;
            Job Job = Account.Jobs.FirstOrDefault(J => J.JobGuid.ToString() == JobGuid);
            if (Job == null)
            {
                throw new ServiceException("AlleLio.Lexware.NoJobGuidException", "Rechnungsauftrag " + JobGuid + " unbekannt.");
            }
            return Job;
        }

        private static void ChangeStatus(Job Job, bool Allowed, InvoiceStatus To)
        {
            if (!Allowed)
            {
                throw new StatusChangeException("Rechnungsauftrag " + Job.JobGuid + " ist " + Job.Status + ": " + To + " nicht möglich.");
            }
            Job.Status = To;
        }

        private static string Status(Job Job, bool ReturnPdf)
        {
            EmailHeaderAttachments Names = Job.Invoice.Email.Header.Attachments;
            var Attachments = new[] { Names.PdfName }.Concat(Job.Invoice.InvoiceXml != null ? new[] { Names.XmlName } : new string[0])
                .Concat((Names.Attachment ?? new Attachment[0]).Select(A => A.Name));
            return XmlText.Write(new GetStatusResponse
            {
                Status = (int)Job.Status,
                SignedPDFInvoice = ReturnPdf ? Job.Invoice.Pdf : null,
                RequestTime = Job.RequestTime,
                DeliveryTime = Job.RequestTime,
                DeliveryType = (int)DeliveryType.Email,
                CancelingTime = Job.CancelingTime,
                Protocol = "Signiert; per E-Mail an " + Job.Invoice.Email.Header.To + " zugestellt, Anhänge: " + string.Join(", ", Attachments)
            });
        }

        private static AccountBookings Bookings(Account Account)
        {
            AccountBookings Bookings = new AccountBookings();
            foreach (Job Job in Account.Jobs)
            {
                AccountBookings.BookingsRow Row = Bookings.Bookings.NewBookingsRow();
                Row.Client = Job.Remark.ClientName;
                Row.ClientGuid = new Guid(Job.Remark.ClientGuid);
                Row.DeliveryType = (int)DeliveryType.Email;
                Row.EInvoiceGuid = Job.JobGuid;
                Row.IP = Job.IP;
                Row.Time = Job.RequestTime;
                Row.Version = Job.Remark.Version;
                Row.PDFAttachmentName = Job.Invoice.Email.Header.Attachments.PdfName;
                Bookings.Bookings.AddBookingsRow(Row);
            }
            return Bookings;
        }
    }
}

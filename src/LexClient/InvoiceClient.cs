/*
 * Sends invoices (PDF, optional invoice XML and extra attachments, plus e-mail data) to a remote
 * service as signed, account-bound requests, and later queries, marks as saved or cancels a job by
 * the Guid the send returned. Each public operation wraps a private or public "Single" method,
 * which builds the request, sends it through XiMessengerClient to the current URL and maps
 * transport, certificate and reply errors to typed exceptions. Typed account, signature and
 * certificate errors reach the caller unchanged. Any other error switches to the other configured
 * server (see XiServiceClient) and retries once. Init must run before any request, because it sets
 * the URL, account, certificate and client identity that every request uses.
 */
using System;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using AlleLio.Exceptions;
using AlleLio.Cryptography;
using AlleLio.Invoice;
using AlleLio.Delivery;
using AlleLio.Processing;
using AlleLio.Lexware;
using AlleLio.Tix;
using AlleLio.Tix.Exceptions;
using AlleLio.XiMessenger;

namespace AlleLio.LexClient
{
    /// <summary>
    /// Holds one account's connection state. Instances keep the current server between calls, so a
    /// switch made by one failed call also applies to later calls on the same instance.
    /// </summary>
    public class InvoiceClient : XiServiceClient, IInvoiceClient
    {
        private string i_AccountID = null;
        private Cryptography.Certificate i_Certificate = null;
        private Guid i_ClientGuid = Guid.Empty;
        private string i_ClientName = null;
        private string i_ProductVersion = null;
        private string i_ProgramID = null;
        public static Guid DummyInvoiceSendGuid = Guid.Empty;
        /// <summary>
        /// When non-null, every InvoiceSendSingle call throws this exception before building a
        /// request. The field is static, so setting it affects all instances.
        /// </summary>
        public static Exception DummyExceptionInvoiceSend = null;
        public static InvoiceGetStatusResponse DummyInvoiceGetStatusResponse;
        /// <summary>
        /// Same role for InvoiceGetStatusSingle: a non-null value is thrown before any request is
        /// sent.
        /// </summary>
        public static Exception DummyExceptionInvoiceGetStatus = null;
        /// <summary>
        /// Same role for InvoiceSavedSingle.
        /// </summary>
        public static Exception DummyExceptionInvoiceSaved = null;
        /// <summary>
        /// Same role for InvoiceCancelSingle.
        /// </summary>
        public static Exception DummyExceptionInvoiceCancel = null;
        /// <summary>
        /// Passed unchanged to every SendAuthenticatedRequest call; it stays null unless the Proxy
        /// property is set.
        /// </summary>
        string i_Proxy;


        public InvoiceClient()
        {

        }

        /// <summary>
        /// Single-server setup: the fallback URL is "", so SwitchUrl rethrows the first failure and
        /// no retry takes place.
        /// </summary>
        public void Init(string URL, string AccountID, byte[] Certificate, Guid ClientGuid, string ClientName, string ProductVersion, string ProgramID)
        {
            this.SetUrl(URL, "");
            i_AccountID = AccountID;
            // The certificate is built from the raw bytes given here and is used to authenticate
            // every later request.
            i_Certificate = new Cryptography.Certificate(Certificate);
            i_ClientGuid = ClientGuid;
            i_ClientName = ClientName;
            i_ProductVersion = ProductVersion;
            i_ProgramID = ProgramID;
            // XiSigner.Initialize(true) runs on every Init call, including repeated ones.
            Cryptography.XiSigner.Initialize(true);
        }

        /// <summary>
        /// Two-server setup: URL is used first, and URL2 becomes the target after the first
        /// non-typed failure; the servers then alternate on later failures.
        /// </summary>
        public void Init(string URL, string URL2, string AccountID, byte[] Certificate, Guid ClientGuid, string ClientName, string ProductVersion, string ProgramID)
        {
            this.SetUrl(URL, URL2);
            i_AccountID = AccountID;
            i_Certificate = new Cryptography.Certificate(Certificate);
            i_ClientGuid = ClientGuid;
            i_ClientName = ClientName;
            i_ProductVersion = ProductVersion;
            i_ProgramID = ProgramID;
            Cryptography.XiSigner.Initialize(true);
        }

        public string Proxy
        {
            get
            {
                return (i_Proxy);
            }
            set
            {
                i_Proxy = value;
            }
        }

        /// <summary>
        /// Convenience overload: sends without Bcc and without invoice XML, with fixed options. The
        /// signature report is on, the customer address is not used as sender, there is no
        /// lettershop fallback and there is no metadata conversion.
        /// </summary>
        public Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Subject, string BodyText,
            string PDFAttachmentName, ContentType ContentType)
        {
            var Options = new InvoiceOptions();
            Options.SignatureCheckReport = true;
            Options.UseCustomerEmailAsFrom = false;
            Options.OnEmailErrorSendAsLettershop = false;
            Options.GenerateMetadataConversion = MetadataConversionProfile.NoMetadataConversion;

            return InvoiceSend(PDFInoice,From , To, null, Subject, BodyText,
                PDFAttachmentName, ContentType, Options);

        }

        /// <summary>
        /// The catch order matters: the listed typed exceptions are rethrown so that account and
        /// certificate problems never trigger a server switch. Every other exception, including
        /// plain Exception from an "ERROR" reply and ServerUnavailableException, goes to SwitchUrl.
        /// That call either rethrows it (no fallback) or switches servers for one retry. A failure
        /// in the retry reaches the caller.
        /// </summary>
        public Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText,
            string PDFAttachmentName, ContentType ContentType, InvoiceOptions Options)
        {

            Guid RetValue;
            try
            {
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, ContentType, Options);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (AccountCanceledException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, ContentType, Options);
            }

            return RetValue;
        }



        /// <summary>
        /// Builds the SendInvoice request with PDF and e-mail data only, sends it and returns the
        /// JobGuid from the reply. The reply is parsed from XML, and a reply that does not parse is
        /// turned into a typed or generic exception.
        /// </summary>
        Guid InvoiceSendSingle(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText,
            string PDFAttachmentName, ContentType ContentType, InvoiceOptions Options)
        {

            // Checked first, so the dummy exception also passes through the caller's failover
            // logic as if it came from the server.
            if (DummyExceptionInvoiceSend != null)
            {
                throw DummyExceptionInvoiceSend;
            }

            SendInvoice SendInvoice = new SendInvoice();
            SendInvoice.Pdf = PDFInoice;

            Email email = new Email();
            EmailHeader oHeader = new EmailHeader();
            oHeader.From = From;
            oHeader.To = To;
            oHeader.BCC = Bcc;
            oHeader.Subject = Subject;

            EmailHeaderAttachments oAttachements = new EmailHeaderAttachments();
            oAttachements.PdfName = PDFAttachmentName;
            // The XML attachment name is always this fixed text, even though this overload sets no
            // InvoiceXml.
            oAttachements.XmlName = "dummy.xml";
            oHeader.Attachments = oAttachements;

            email.Header = oHeader;
            email.Body = BodyText;
            // Any ContentType other than TextPlain, not only an HTML value, is sent as
            // "text/html".
            email.ContentType = ContentType == ContentType.TextPlain ? "text/plain" : "text/html";

            // Four key/value entries; each boolean option is written as the text "true" or
            // "false".
            email.Configuration = new Configuration[4];

            email.Configuration[0] = new Configuration();
            email.Configuration[0].Key = "AlleLio.Mail.Transport.SmtpPop.XiSmtpSender.DoNotOverrideFrom";
            email.Configuration[0].Value = Options.UseCustomerEmailAsFrom ? "true" : "false";

            email.Configuration[1] = new Configuration();
            email.Configuration[1].Key = "AlleLio.Mail.Transport.SmtpPop.XiSmtpSender.DisableOtherActions";
            // Inverted mapping: OnEmailErrorSendAsLettershop = true writes DisableOtherActions =
            // "false", and the default false writes "true".
            email.Configuration[1].Value = Options.OnEmailErrorSendAsLettershop ? "false" : "true";

            email.Configuration[2] = new Configuration();
            email.Configuration[2].Key = "AlleLio.Filter.SignaturReportFilter.Disable";
            // Also inverted: SignatureCheckReport = true writes Disable = "false", so the report
            // filter stays enabled.
            email.Configuration[2].Value = Options.SignatureCheckReport ? "false" : "true";

            email.Configuration[3] = new Configuration();
            email.Configuration[3].Key = "AlleLio.Filter.VersandwegFilter.GenerateZUGFeRD";
            // Format "D" writes the enum's integer value as decimal text, not its member name.
            email.Configuration[3].Value = Options.GenerateMetadataConversion.ToString("D");

            SendInvoice.Email = email;


            LexRemark LexRemark = new LexRemark();

            LexRemark.ClientGuid = i_ClientGuid.ToString();
            LexRemark.ClientName = i_ClientName;
            LexRemark.ProgramID = i_ProgramID;
            LexRemark.Version = i_ProductVersion;

            // Client identity from Init is embedded as XML in the request remark under the key
            // "LexRemark".
            SendInvoice.SetRemarkValue("LexRemark", LexRemark.GetOuterXml());

            string ReturnValue;
            XiMessengerClient XiMessengerClient = new XiMessengerClient();
            try
            {
                // Sent to i_CurrentURL, which SwitchUrl may have changed, so a retry after a
                // switch reaches the other server.
                ReturnValue = XiMessengerClient.SendAuthenticatedRequest(i_CurrentURL, i_Proxy, i_AccountID, i_Certificate, "AlleLio_LexSendInvoice", SendInvoice.GetOuterXml());
            }
            catch (WebException ex)
            {
                // Network failures become ServerUnavailableException, which is not in the caller's
                // rethrow list, so they lead to the server switch.
                throw new ServerUnavailableException("URL:" + i_CurrentURL, ex);
            }
            catch (CertificateNotInStoreException)
            {
                // Missing certificate or private key becomes CertificateStoreException, which the
                // caller rethrows without switching servers.
                throw new CertificateStoreException("Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (NoPrivateKeyException)
            {
                throw new CertificateStoreException("Privater Schlüssel zum Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new ServerUnavailableException("UniversalService connection failed.");
            }
            catch (XmlStructException ex)
            {
                // The exception message is taken as the reply text and goes through the same
                // "ERROR" and XML checks as a normal reply.
                ReturnValue = ex.Message;
            }

            // A reply beginning with "ERROR" becomes a plain Exception with the reply as message;
            // the caller then switches servers.
            if (ReturnValue.StartsWith("ERROR"))
            {
                throw new Exception(ReturnValue);
            }
            XmlDocument XmlResponse = new XmlDocument();

            Guid RetValue;
            try
            {
                XmlResponse.LoadXml(ReturnValue);
                // The document element must itself be named JobGuid. If it is not, the indexer
                // yields null and the resulting exception lands in the catch below, like
                // unparsable XML or an invalid Guid.
                RetValue = new Guid(XmlResponse["JobGuid"].InnerText);
            }
            catch
            {
                // A reply that is not a JobGuid is read as exception XML. ThrowCommonLexException
                // throws a typed exception for known server errors, and otherwise a generic one
                // carrying the server's exception text is thrown.
                ExceptionXML ExceptionXml = ExceptionXML.Create(ReturnValue);

                ThrowCommonLexException(ExceptionXml);

                throw new Exception("ExceptionXML:" + ExceptionXml.ExceptionToString);
            }

            return RetValue;
        }





        /// <summary>
        /// Same failover pattern as the other send overloads, but the request also carries
        /// InvoiceXML.
        /// </summary>
        public Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, string InvoiceXML, ContentType ContentType, InvoiceOptions Options)
        {
            Guid RetValue;
            try
            {
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, InvoiceXML, ContentType, Options);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (AccountCanceledException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, InvoiceXML, ContentType, Options);
            }

            return RetValue;
        }

        /// <summary>
        /// Adds extra attachments; the retry passes the same arguments again, so the request is
        /// rebuilt unchanged for the other server.
        /// </summary>
        public Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, string InvoiceXML, AlleLio.Invoice.Attachment[] Attachments, ContentType ContentType, InvoiceOptions Options)
        {
            Guid RetValue;
            try
            {
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, InvoiceXML, ContentType, Options, Attachments);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (AccountCanceledException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                RetValue = InvoiceSendSingle(PDFInoice, From, To, Bcc, Subject, BodyText, PDFAttachmentName, InvoiceXML, ContentType, Options, Attachments);
            }

            return RetValue;
        }

        /// <summary>
        /// Same request building and reply handling as the PDF-only InvoiceSendSingle, but it also
        /// sets InvoiceXml and optional attachments. Attachments defaults to null for the overload
        /// without attachments.
        /// </summary>
        Guid InvoiceSendSingle(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, string InvoiceXML, ContentType ContentType, InvoiceOptions Options, AlleLio.Invoice.Attachment[] Attachments = null)
        {
            if (DummyExceptionInvoiceSend != null)
            {
                throw DummyExceptionInvoiceSend;
            }

            SendInvoice SendInvoice = new SendInvoice();
            SendInvoice.Pdf = PDFInoice;
            // InvoiceXml is set as given, including null.
            SendInvoice.InvoiceXml = InvoiceXML;

            Email email = new Email();
            EmailHeader oHeader = new EmailHeader();
            oHeader.From = From;
            oHeader.To = To;
            oHeader.BCC = Bcc;
            oHeader.Subject = Subject;

            EmailHeaderAttachments oAttachements = new EmailHeaderAttachments();
            oAttachements.PdfName = PDFAttachmentName;
            oAttachements.XmlName = "dummy.xml";
            // Attachments are set only for a non-empty array; null and length zero both leave the
            // header's attachment list unset.
            if (Attachments != null && Attachments.Length > 0)
            {
                oAttachements.Attachment = Attachments;
            }
            oHeader.Attachments = oAttachements;

            email.Header = oHeader;
            email.Body = BodyText;
            email.ContentType = ContentType == ContentType.TextPlain ? "text/plain" : "text/html";

            email.Configuration = new Configuration[4];

            email.Configuration[0] = new Configuration();
            email.Configuration[0].Key = "AlleLio.Mail.Transport.SmtpPop.XiSmtpSender.DoNotOverrideFrom";
            email.Configuration[0].Value = Options.UseCustomerEmailAsFrom ? "true" : "false";

            email.Configuration[1] = new Configuration();
            email.Configuration[1].Key = "AlleLio.Mail.Transport.SmtpPop.XiSmtpSender.DisableOtherActions";
            email.Configuration[1].Value = Options.OnEmailErrorSendAsLettershop ? "false" : "true";

            email.Configuration[2] = new Configuration();
            email.Configuration[2].Key = "AlleLio.Filter.SignaturReportFilter.Disable";
            email.Configuration[2].Value = Options.SignatureCheckReport ? "false" : "true";

            email.Configuration[3] = new Configuration();
            email.Configuration[3].Key = "AlleLio.Filter.VersandwegFilter.GenerateZUGFeRD";
            email.Configuration[3].Value = Options.GenerateMetadataConversion.ToString("D");

            SendInvoice.Email = email;


            LexRemark LexRemark = new LexRemark();

            LexRemark.ClientGuid = i_ClientGuid.ToString();
            LexRemark.ClientName = i_ClientName;
            LexRemark.ProgramID = i_ProgramID;
            LexRemark.Version = i_ProductVersion;

            SendInvoice.SetRemarkValue("LexRemark", LexRemark.GetOuterXml());

            string ReturnValue;
            XiMessengerClient XiMessengerClient = new XiMessengerClient();
            try
            {
                ReturnValue = XiMessengerClient.SendAuthenticatedRequest(i_CurrentURL, i_Proxy, i_AccountID, i_Certificate, "AlleLio_LexSendInvoice", SendInvoice.GetOuterXml());
            }
            catch (WebException ex)
            {
                throw new ServerUnavailableException("URL:" + i_CurrentURL, ex);
            }
            catch (CertificateNotInStoreException)
            {
                throw new CertificateStoreException("Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (NoPrivateKeyException)
            {
                throw new CertificateStoreException("Privater Schlüssel zum Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new ServerUnavailableException("UniversalService connection failed.");
            }
            catch (XmlStructException ex)
            {
                ReturnValue = ex.Message;
            }

            if (ReturnValue.StartsWith("ERROR"))
            {
                throw new Exception(ReturnValue);
            }
            XmlDocument XmlResponse = new XmlDocument();

            Guid RetValue;
            try
            {
                XmlResponse.LoadXml(ReturnValue);
                RetValue = new Guid(XmlResponse["JobGuid"].InnerText);
            }
            catch
            {
                ExceptionXML ExceptionXml = ExceptionXML.Create(ReturnValue);

                ThrowCommonLexException(ExceptionXml);

                throw new Exception("ExceptionXML:" + ExceptionXml.ExceptionToString);
            }

            return RetValue;
        }




        /// <summary>
        /// Status with the signed PDF included. Unlike the send wrappers, NoEInvoiceIDException is
        /// rethrown directly, so an unknown Guid does not cause a server switch.
        /// </summary>
        public InvoiceGetStatusResponse InvoiceGetStatus(Guid EInvoiceID)
        {
            InvoiceGetStatusResponse RetValue;

            try
            {
                RetValue = InvoiceGetStatusSingle(EInvoiceID, true);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (NoEInvoiceIDException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                RetValue = InvoiceGetStatusSingle(EInvoiceID, true);
            }

            return RetValue;
        }


        /// <summary>
        /// Same as InvoiceGetStatus but asks the server to leave out the PDF (ReturnPdf False).
        /// </summary>
        public InvoiceGetStatusResponse InvoiceGetStatusWithoutPDF(Guid EInvoiceID)
        {
            InvoiceGetStatusResponse RetValue;

            try
            {
                RetValue = InvoiceGetStatusSingle(EInvoiceID, false);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (NoEInvoiceIDException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                RetValue = InvoiceGetStatusSingle(EInvoiceID, false);
            }

            return RetValue;
        }

        /// <summary>
        /// Queries one job and copies the server's GetStatusResponse fields into the client-side
        /// InvoiceGetStatusResponse.
        /// </summary>
        InvoiceGetStatusResponse InvoiceGetStatusSingle(Guid EInvoiceID, bool returnPdf = true)
        {
            if (DummyExceptionInvoiceGetStatus != null)
            {
                throw DummyExceptionInvoiceGetStatus;
            }

            // bool.ToString() produces "True" or "False". For example, InvoiceGetStatusWithoutPDF
            // sends <ReturnPdf>False</ReturnPdf>.
            string Requestxml = $"<LexwareGetStatus><JobGuid>{EInvoiceID.ToString()}</JobGuid><ReturnPdf>{returnPdf.ToString()}</ReturnPdf></LexwareGetStatus>";

            XiMessengerClient XiMessengerClient = new XiMessengerClient();
            string ReturnValue;
            GetStatusResponse GetStatusResponse;
            try
            {
                ReturnValue = XiMessengerClient.SendAuthenticatedRequest(i_CurrentURL, i_Proxy, i_AccountID, i_Certificate, "AlleLio_LexGetStatus", Requestxml);
            }
            catch (WebException ex)
            {
                throw new ServerUnavailableException("URL:" + i_CurrentURL, ex);
            }
            catch (CertificateNotInStoreException)
            {
                throw new CertificateStoreException("Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (NoPrivateKeyException)
            {
                throw new CertificateStoreException("Privater Schlüssel zum Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new ServerUnavailableException("UniversalService connection failed.");
            }
            catch (XmlStructException ex)
            {
                ReturnValue = ex.Message;
            }


            if (ReturnValue.StartsWith("ERROR"))
            {
                throw new Exception(ReturnValue);
            }

            InvoiceGetStatusResponse RetValue = new InvoiceGetStatusResponse();
            try
            {
                GetStatusResponse = GetStatusResponse.Create(ReturnValue);

                // Status and DeliveryType are cast by numeric value into the client enums.
                RetValue.InvoiceStatus = (InvoiceStatus)GetStatusResponse.Status;

                // SignedPDFInvoice is copied only for JobStatusSigned; for other statuses it keeps
                // the default of a new response object.
                if (RetValue.InvoiceStatus == InvoiceStatus.JobStatusSigned)
                {
                    RetValue.SignedPDFInvoice = GetStatusResponse.SignedPDFInvoice;
                }

                RetValue.RequestTime = GetStatusResponse.RequestTime;
                RetValue.DeliveryTime = GetStatusResponse.DeliveryTime;
                RetValue.DeliveryType = (DeliveryType)GetStatusResponse.DeliveryType;
                RetValue.CancelingTime = GetStatusResponse.CancelingTime;
                RetValue.LastRepetition = GetStatusResponse.LastRepetition;
                RetValue.Protocol = GetStatusResponse.Protocol;
            }
            catch
            {
                ExceptionXML ExceptionXml = ExceptionXML.Create(ReturnValue);

                ThrowCommonLexException(ExceptionXml);

                throw new Exception("ExceptionXML:" + ExceptionXml.ExceptionToString);
            }

            return RetValue;
        }


        /// <summary>
        /// Marks a job as saved. StatusChangeException and NoEInvoiceIDException are rethrown as
        /// well, so a refused status change or an unknown Guid is reported without a server switch.
        /// </summary>
        public void InvoiceSaved(Guid EInvoiceID)
        {
            try
            {
                InvoiceSavedSingle(EInvoiceID);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (NoEInvoiceIDException ex)
            {
                throw (ex);
            }
            catch (StatusChangeException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                InvoiceSavedSingle(EInvoiceID);
            }
        }

        /// <summary>
        /// The server replies with an empty string on success. Any other reply that does not start
        /// with "ERROR" is read as exception XML. This method is public, so calling it directly
        /// skips the failover wrapper.
        /// </summary>
        public void InvoiceSavedSingle(Guid EInvoiceID)
        {
            if (DummyExceptionInvoiceSaved != null)
            {
                throw DummyExceptionInvoiceSaved;
            }

            // The request body is only a JobGuid element holding the Guid in its default
            // hyphenated format.
            string Requestxml = "<JobGuid>" + EInvoiceID.ToString() + "</JobGuid>";

            XiMessengerClient XiMessengerClient = new XiMessengerClient();
            string ReturnValue;
            try
            {
                ReturnValue = XiMessengerClient.SendAuthenticatedRequest(i_CurrentURL, i_Proxy, i_AccountID, i_Certificate, "AlleLio_LexSaved", Requestxml);
            }
            catch (WebException ex)
            {
                throw new ServerUnavailableException("URL:" + i_CurrentURL, ex);
            }
            catch (CertificateNotInStoreException)
            {
                throw new CertificateStoreException("Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (NoPrivateKeyException)
            {
                throw new CertificateStoreException("Privater Schlüssel zum Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new ServerUnavailableException("UniversalService connection failed.");
            }
            catch (XmlStructException ex)
            {
                ReturnValue = ex.Message;
            }

            if (ReturnValue.StartsWith("ERROR"))
            {
                throw new Exception(ReturnValue);
            }

            // Only a non-empty reply is an error; an empty reply means the call succeeded and the
            // method returns without a result.
            if (ReturnValue != "" && ReturnValue != null)
            {
                ExceptionXML ExceptionXml = ExceptionXML.Create(ReturnValue);

                ThrowCommonLexException(ExceptionXml);

                throw new Exception("ExceptionXML:" + ExceptionXml.ExceptionToString);
            }
        }

        /// <summary>
        /// Cancels a job; it uses the same rethrow list and single retry as InvoiceSaved.
        /// </summary>
        public void InvoiceCancel(Guid EInvoiceID)
        {
            try
            {
                InvoiceCancelSingle(EInvoiceID);
            }
            catch (CertificateStoreException ex)
            {
                throw (ex);
            }
            catch (SignatureException ex)
            {
                throw (ex);
            }
            catch (AccountException ex)
            {
                throw (ex);
            }
            catch (NoEInvoiceIDException ex)
            {
                throw (ex);
            }
            catch (StatusChangeException ex)
            {
                throw (ex);
            }
            catch (AccountNotAutorizedException ex)
            {
                throw (ex);
            }
            catch (Exception ex)
            {
                base.SwitchUrl(ex);
                InvoiceCancelSingle(EInvoiceID);
            }
        }

        /// <summary>
        /// Same flow as InvoiceSavedSingle, but with the "AlleLio_LexCancel" operation: an empty
        /// reply means success, and any other reply becomes an exception.
        /// </summary>
        public void InvoiceCancelSingle(Guid EInvoiceID)
        {
            if (DummyExceptionInvoiceCancel != null)
            {
                throw DummyExceptionInvoiceCancel;
            }

            string Requestxml = "<JobGuid>" + EInvoiceID.ToString() + "</JobGuid>";

            XiMessengerClient XiMessengerClient = new XiMessengerClient();
            string ReturnValue;
            try
            {
                ReturnValue = XiMessengerClient.SendAuthenticatedRequest(i_CurrentURL, i_Proxy, i_AccountID, i_Certificate, "AlleLio_LexCancel", Requestxml);
            }
            catch (WebException ex)
            {
                throw new ServerUnavailableException("URL:" + i_CurrentURL, ex);
            }
            catch (CertificateNotInStoreException)
            {
                throw new CertificateStoreException("Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (NoPrivateKeyException)
            {
                throw new CertificateStoreException("Privater Schlüssel zum Zertifikat nicht im Microsoft Zertifikatsspeicher.");
            }
            catch (System.Web.Services.Protocols.SoapException)
            {
                throw new ServerUnavailableException("UniversalService connection failed.");
            }
            catch (XmlStructException ex)
            {
                ReturnValue = ex.Message;
            }

            if (ReturnValue.StartsWith("ERROR"))
            {
                throw new Exception(ReturnValue);
            }

            // A non-empty reply that reaches this check is read as exception XML, as in
            // InvoiceSavedSingle.
            if (ReturnValue != "" && ReturnValue != null)
            {
                ExceptionXML ExceptionXml = ExceptionXML.Create(ReturnValue);

                ThrowCommonLexException(ExceptionXml);

                throw new Exception("ExceptionXML:" + ExceptionXml.ExceptionToString);
            }
        }


        /// <summary>
        /// Checks the exception structure against known server exception names in a fixed order,
        /// and the first match throws its typed exception. If nothing matches it returns normally,
        /// and each caller then throws a generic Exception.
        /// </summary>
        void ThrowCommonLexException(ExceptionXML ex)
        {
            if (ex.ExceptionStruct.Contains("NoAccountIDException", false))
            {
                throw new AlleLio.Tix.Exceptions.AccountException("AccountID nicht vorhanden");
            }

            if (ex.ExceptionStruct.Contains("AlleLio.Cryptography.KeyException", true))
            {
                throw new AlleLio.Tix.Exceptions.SignatureException("Signatur der Anfrage fehlerhaft.");
            }

            if (ex.ExceptionStruct.Contains("AlleLio.Lexware.StatusChangeException", true))
            {
                throw new StatusChangeException("Status des Rechnungsauftrags lässt die Operation nicht zu.");
            }

            if (ex.ExceptionStruct.Contains("AlleLio.Lexware.NoJobGuidException", true))
            {
                throw new NoEInvoiceIDException("Die referenzierte Rechnungs-Guid existiert nicht.");
            }

            if (ex.ExceptionStruct.Contains("AlleLio.XiUniversalConnector.AutorizationException", true))
            {
                throw new AccountNotAutorizedException("Rechnungen können nur von authentifizierte Benutzern versendet werden.");
            }
        }
    }
}

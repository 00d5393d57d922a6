/*
 * Contract for sending invoices: an Init overload sets the URL or URLs, account, certificate and
 * client identity, InvoiceSend returns a Guid, and the other calls take that Guid to query the
 * invoice, mark it saved or cancel it.
 */
using System;
using AlleLio.Invoice;

namespace AlleLio.LexClient
{
    public interface IInvoiceClient
    {
        string Proxy { get; set; }
        void Init(string URL, string AccountID, byte[] Certificate, Guid ClientGuid, string ClientName, string ProductVersion, string ProgramID);
        void Init(string URL, string URL2, string AccountID, byte[] Certificate, Guid ClientGuid, string ClientName, string ProductVersion, string ProgramID);
        Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Subject, string BodyText, string PDFAttachmentName, ContentType ContentType);
        /// <summary>
        /// Each further overload adds parameters to the one before: Bcc and Options, then
        /// InvoiceXML, then an Attachment array.
        /// </summary>
        Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, ContentType ContentType, InvoiceOptions Options);
        Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, string InvoiceXML, ContentType ContentType, InvoiceOptions Options);
        Guid InvoiceSend(byte[] PDFInoice, string From, string To, string Bcc, string Subject, string BodyText, string PDFAttachmentName, string InvoiceXML, Attachment[] Attachments, ContentType ContentType, InvoiceOptions Options);
        InvoiceGetStatusResponse InvoiceGetStatus(Guid EInvoiceID);
        /// <summary>
        /// Same query as InvoiceGetStatus; by its name the PDF is left out of the answer.
        /// </summary>
        InvoiceGetStatusResponse InvoiceGetStatusWithoutPDF(Guid EInvoiceID);
        void InvoiceSaved(Guid EInvoiceID);
        void InvoiceCancel(Guid EInvoiceID);
    }
}

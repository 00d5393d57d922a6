/*
 * Object model of an invoice job written as XML through XmlText. It holds the PDF, optional
 * invoice XML, an e-mail with header, attachments and key-value settings, and remark entries.
 * SendInvoice and LexRemark produce their XML text through GetOuterXml.
 */
using System.Linq;

namespace AlleLio.Invoice
{
    /// <summary>Invoice job for the service AlleLio_LexSendInvoice.</summary>
    public class SendInvoice
    {
        public byte[] Pdf;
        public string InvoiceXml;
        public Email Email;
        public Configuration[] Remark;

        public void SetRemarkValue(string Key, string Value)
        {
            // A null Remark starts empty, and an existing key is removed and re-added at the end:
            // setting A=3 on [A=1, B=2] gives [B=2, A=3].
            Remark = (Remark ?? new Configuration[0]).Where(R => R.Key != Key)
                .Append(new Configuration { Key = Key, Value = Value }).ToArray();
        }

        public string GetOuterXml()
        {
            return XmlText.Write(this);
        }
    }

    public class Email
    {
        public EmailHeader Header;
        public string Body;
        /// <summary>MIME type of the body: text/plain or text/html</summary>
        public string ContentType;
        /// <summary>
        /// These key-value settings belong to the e-mail, separate from the job-level Remark
        /// entries.
        /// </summary>
        public Configuration[] Configuration;
    }

    public class EmailHeader
    {
        public string From;
        public string To;
        public string BCC;
        public string Subject;
        public EmailHeaderAttachments Attachments;
    }

    public class EmailHeaderAttachments
    {
        public string PdfName;
        public string XmlName;
        /// <summary>
        /// Extra attachments carry their own name and bytes, apart from the PDF and XML names
        /// above.
        /// </summary>
        public Attachment[] Attachment;
    }

    public class Attachment
    {
        public string Name;
        public byte[] Content;
    }

    public class Configuration
    {
        public string Key;
        public string Value;
    }

    public class LexRemark
    {
        public string ClientGuid;
        public string ClientName;
        public string ProgramID;
        public string Version;

        public string GetOuterXml()
        {
            return XmlText.Write(this);
        }
    }

    public enum ContentType
    {
        TextPlain,
        HTML
    }
}

/*
 * Data shapes for invoice jobs: options, job states, and the status answer from
 * InvoiceClient.InvoiceGetStatus, which the example prints with the signed PDF size and protocol.
 */
using System;
using AlleLio.Delivery;
using AlleLio.Processing;

namespace AlleLio.Invoice
{
    public class InvoiceOptions
    {
        public bool SignatureCheckReport;
        public bool UseCustomerEmailAsFrom;
        public bool OnEmailErrorSendAsLettershop;
        public MetadataConversionProfile GenerateMetadataConversion;
    }

    public enum InvoiceStatus
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 is none of the named states.
        /// </summary>
        JobStatusSigned = 1,
        JobStatusSaved = 2,
        JobStatusCanceled = 3
    }

    public class InvoiceGetStatusResponse
    {
        public InvoiceStatus InvoiceStatus;
        public byte[] SignedPDFInvoice;
        public DateTime RequestTime;
        public DateTime DeliveryTime;
        public DeliveryType DeliveryType;
        public DateTime CancelingTime;
        public DateTime LastRepetition;
        public string Protocol;
    }
}

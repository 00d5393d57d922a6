/*
 * Holds a status answer read from XML text, together with an exception type for status changes.
 */
using System;

namespace AlleLio.Lexware
{
    /// <summary>Answer of AlleLio_LexGetStatus.</summary>
    public class GetStatusResponse
    {
        public int Status;
        public byte[] SignedPDFInvoice;
        public DateTime RequestTime;
        public DateTime DeliveryTime;
        public int DeliveryType;
        public DateTime CancelingTime;
        public DateTime LastRepetition;
        public string Protocol;

        /// <summary>
        /// Parses the XML text into a new instance through the generic XmlText.Read.
        /// </summary>
        public static GetStatusResponse Create(string Xml)
        {
            return XmlText.Read<GetStatusResponse>(Xml);
        }
    }

    public class StatusChangeException : Exception
    {
        public StatusChangeException(string Message) : base(Message) { }
    }
}

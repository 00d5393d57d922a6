/*
 * Typed DataSet holding one Bookings table of sent invoices, with typed row access. The table
 * creates BookingsRow objects through the row-builder overrides, so rows from NewRow or ReadXml
 * can be cast to BookingsRow. Binary serialization stores the set as XML text and reads it back
 * into a fresh instance whose table is already defined.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;

namespace AlleLio.LexClient
{
    /// <summary>Typed DataSet of the invoices an account sent.</summary>
    [Serializable]
    public class AccountBookings : DataSet
    {
        public AccountBookings()
        {
            DataSetName = "AccountBookings";
            Tables.Add(new BookingsDataTable());
        }

        // Als XML übertragen, damit die typisierte Tabelle beim Lesen erhalten bleibt
        protected AccountBookings(SerializationInfo Info, StreamingContext Context) : this()
        {
            ReadXml(new StringReader(Info.GetString("Xml")));
        }

        public override void GetObjectData(SerializationInfo Info, StreamingContext Context)
        {
            // GetXml writes data without schema, so on reading the column types come from the
            // constructor.
            Info.AddValue("Xml", GetXml());
        }

        public BookingsDataTable Bookings
        {
            get { return (BookingsDataTable)Tables["Bookings"]; }
        }

        public class BookingsDataTable : DataTable
        {
            public BookingsDataTable() : base("Bookings")
            {
                // Column names must match the indexer strings in BookingsRow, and the Guid and
                // DateTime types are what the getters cast to.
                Columns.Add("Client", typeof(string));
                Columns.Add("ClientGuid", typeof(Guid));
                Columns.Add("DeliveryType", typeof(int));
                Columns.Add("EInvoiceGuid", typeof(Guid));
                Columns.Add("IP", typeof(string));
                Columns.Add("Time", typeof(DateTime));
                Columns.Add("Version", typeof(string));
                Columns.Add("PDFAttachmentName", typeof(string));
            }

            public BookingsRow NewBookingsRow()
            {
                // The cast works because NewRowFromBuilder creates a BookingsRow.
                return (BookingsRow)NewRow();
            }

            public void AddBookingsRow(BookingsRow Row)
            {
                Rows.Add(Row);
            }

            /// <summary>
            /// The DataTable uses this type for its row arrays, alongside NewRowFromBuilder.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(BookingsRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder Builder)
            {
                return new BookingsRow(Builder);
            }
        }

        public class BookingsRow : DataRow
        {
            internal BookingsRow(DataRowBuilder Builder) : base(Builder) { }

            /// <summary>
            /// The getters cast directly, so a column still holding DBNull throws
            /// InvalidCastException on read.
            /// </summary>
            public string Client { get => (string)this["Client"]; set => this["Client"] = value; }
            public Guid ClientGuid { get => (Guid)this["ClientGuid"]; set => this["ClientGuid"] = value; }
            public int DeliveryType { get => (int)this["DeliveryType"]; set => this["DeliveryType"] = value; }
            public Guid EInvoiceGuid { get => (Guid)this["EInvoiceGuid"]; set => this["EInvoiceGuid"] = value; }
            public string IP { get => (string)this["IP"]; set => this["IP"] = value; }
            public DateTime Time { get => (DateTime)this["Time"]; set => this["Time"] = value; }
            public string Version { get => (string)this["Version"]; set => this["Version"] = value; }
            public string PDFAttachmentName { get => (string)this["PDFAttachmentName"]; set => this["PDFAttachmentName"] = value; }
        }
    }
}

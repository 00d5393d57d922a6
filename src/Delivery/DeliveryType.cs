/*
 * Delivery channel of an invoice, with None as the zero default.
 */
namespace AlleLio.Delivery
{
    public enum DeliveryType
    {
        None = 0,
        Email = 1,
        Letter = 2
    }
}

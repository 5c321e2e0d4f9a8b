/*
 * Status codes for subscription orders and invoices, plus invoice title and type options. Every
 * value starts at 1, so 0 is never a defined member.
 */
namespace RenraTia.Platform.Saas
{
    public enum SubscriptionOrderStatus
    {
        Pending = 1,
        Paid = 2,
        Cancelled = 3,
        Refunded = 4
    }

    public enum InvoiceStatus
    {
        Submitted = 1,
        Approved = 2,
        Rejected = 3,
        Issued = 4,
        Cancelled = 5
    }

    public enum InvoiceTitleType
    {
        Company = 1,
        Personal = 2
    }

    public enum InvoiceType
    {
        VatNormal = 1,
        VatSpecial = 2
    }
}

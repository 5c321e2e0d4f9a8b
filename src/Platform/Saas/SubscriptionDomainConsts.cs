/*
 * Status codes for subscriptions, subscription orders and invoices, plus invoice title and type
 * options and the invoice text engines. Every value starts at 1, so 0 is never a defined member.
 */
namespace RenraTia.Platform.Saas
{
    /// <summary>Subscription state: active, or cancelled until changed or renewed.</summary>
    public enum SubscriptionStatus
    {
        Active = 1,
        Cancelled = 2
    }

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

    /// <summary>Invoice text engine (setting RenraTia.Invoice.Ocr.Engine: "pdf-text" or the OCR gateway).</summary>
    public enum InvoiceOcrEngineKind
    {
        PdfText = 1,
        Gateway = 2
    }
}

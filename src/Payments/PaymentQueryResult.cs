/*
 * Answer to a payment query: trade state and, when known, transaction id and amount paid.
 */
using RenraTia.Education;

namespace RenraTia.Payments;

public class PaymentQueryResult
{
    public PaymentTradeState State { get; set; }

    public string? ExternalTransactionId { get; set; }

    public decimal? PaidAmount { get; set; }
}

/*
 * One payment provider, named by Provider. It creates a payment for an enrollment order in a given
 * scene, then queries or closes it by order number. PaymentTradeState numbers the trade states not
 * paid, succeeded and closed, starting at 1.
 */
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;

namespace RenraTia.Payments
{
    public interface IPaymentGateway
    {
        string Provider { get; }

        Task<CreatePaymentResult> CreateAsync(
            EnrollmentOrder order,
            PaymentScene scene,
            CancellationToken cancellationToken = default);

        Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default);

        Task CloseAsync(string orderNo, CancellationToken cancellationToken = default);
    }

    public enum PaymentTradeState
    {
        NotPay = 1,
        Success = 2,
        Closed = 3
    }
}

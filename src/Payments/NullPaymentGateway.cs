/*
 * Gateway that refuses to take payments. Creating a payment always throws a business error tagged
 * with the provider name, while querying always reports NotPay and closing does nothing, so status
 * checks and cancellations do not fail.
 */
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Payments;

/// <summary>
/// 默认网关：未配置任何支付渠道。下单会明确失败。
/// </summary>
public class NullPaymentGateway : IPaymentGateway, ITransientDependency
{
    public const string ProviderName = "Null";

    public string Provider => ProviderName;

    /// <summary>
    /// The exception escapes the call synchronously instead of arriving as a faulted Task.
    /// </summary>
    public Task<CreatePaymentResult> CreateAsync(
        EnrollmentOrder order,
        PaymentScene scene,
        CancellationToken cancellationToken = default)
        => throw new BusinessException("RenraTia:Payments:GatewayNotConfigured")
            .WithData("provider", ProviderName);

    public Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default)
        => Task.FromResult(new PaymentQueryResult { State = PaymentTradeState.NotPay });

    public Task CloseAsync(string orderNo, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}

/*
 * Chooses the payment gateway whose Provider name matches the configured value, using MockWeChat
 * when the setting is blank or absent. The setting is read again on every Get call, and an
 * unmatched name throws instead of falling back.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Payments;

/// <summary>
/// 按配置选择具体支付渠道。接入新渠道只需注册新的 <see cref="IPaymentGateway"/> 并改配置项。
/// </summary>
public class PaymentGatewaySelector : ITransientDependency
{
    /// <summary>无该配置时使用模拟微信支付。</summary>
    public const string ProviderConfigKey = "RenraTia:Payments:Provider";

    private readonly IConfiguration _configuration;
    private readonly IEnumerable<IPaymentGateway> _gateways;

    public PaymentGatewaySelector(IConfiguration configuration, IEnumerable<IPaymentGateway> gateways)
    {
        _configuration = configuration;
        _gateways = gateways;
    }

    public IPaymentGateway Get()
    {
        var provider = _configuration[ProviderConfigKey];
        if (string.IsNullOrWhiteSpace(provider))
        {
            provider = MockWeChatPaymentGateway.ProviderName;
        }

        // The match is exact and case-sensitive; if two gateways report the same name, the first
        // in injection order wins.
        var gateway = _gateways.FirstOrDefault(x => x.Provider == provider);
        if (gateway is null)
        {
            // The error lists every registered provider name, comma-joined, so a misspelled
            // setting can be compared with what exists.
            throw new BusinessException("RenraTia:Payments:GatewayNotConfigured")
                .WithData("provider", provider)
                .WithData("registered", string.Join(",", _gateways.Select(x => x.Provider)));
        }

        return gateway;
    }
}

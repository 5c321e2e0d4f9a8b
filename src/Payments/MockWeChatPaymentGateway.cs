/*
 * Simulates WeChat Pay for demos by building payment links that carry an HMAC-SHA256 signature
 * over the order number, the amount still due and a Unix timestamp. The secret is read from
 * configuration on each call and falls back to a built-in constant when the key is missing or
 * blank. Querying always answers NotPay and closing does nothing, so no order becomes paid through
 * this class.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using RenraTia.Education;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;

namespace RenraTia.Payments;

/// <summary>
/// 开发/演示用模拟微信支付网关；生产环境必须用真实网关替换。
/// 签名由 <see cref="ComputeSign"/> 按订单号、金额、时间戳现算。
/// </summary>
public class MockWeChatPaymentGateway : IPaymentGateway, ITransientDependency
{
    public const string ProviderName = "MockWeChat";
    public const string SecretConfigKey = "RenraTia:Payments:MockSecret";
    public const string DevSecret = "REPLACE_WITH_MOCK_PAY_SECRET";

    private readonly IConfiguration _configuration;
    private readonly IClock _clock;

    public MockWeChatPaymentGateway(IConfiguration configuration, IClock clock)
    {
        _configuration = configuration;
        _clock = clock;
    }

    public string Provider => ProviderName;

    public Task<CreatePaymentResult> CreateAsync(
        EnrollmentOrder order,
        PaymentScene scene,
        CancellationToken cancellationToken = default)
    {
        // Only JSAPI is refused; every other scene value continues to the URL branches below.
        if (scene == PaymentScene.WeChatJsApi)
        {
            throw new BusinessException("RenraTia:Payments:SceneNotSupported")
                .WithData("provider", ProviderName).WithData("scene", scene.ToString());
        }

        // Signs only what is still owed: payable 1000 with 250.5 already paid gives 749.50.
        // Rounding is to two places with midpoints away from zero, so 0.125 becomes 0.13.
        var paidAmount = decimal.Round(order.PayableAmount - order.PaidAmount, 2, MidpointRounding.AwayFromZero);
        // The clock reading is converted to UTC and then to whole seconds since the Unix epoch;
        // sub-second parts are dropped.
        var timestamp = new DateTimeOffset(_clock.Now.ToUniversalTime()).ToUnixTimeSeconds();
        var sign = ComputeSign(Secret, order.OrderNo, paidAmount, timestamp);

        var result = new CreatePaymentResult
        {
            Provider = ProviderName,
            ExpireTime = order.ExpireTime,
        };
        if (scene == PaymentScene.WeChatH5)
        {
            result.CodeUrl = $"https://pay.mockwechat.example/h5/{order.OrderNo}?t={timestamp}&s={sign}";
            result.PayUrl = result.CodeUrl;
        }
        else
        {
            result.CodeUrl = $"weixin://wxpay/mock/{order.OrderNo}?t={timestamp}&s={sign}";
        }

        return Task.FromResult(result);
    }

    public Task<PaymentQueryResult> QueryAsync(string orderNo, CancellationToken cancellationToken = default)
    {
        // 没有真实网关可查，返回 NotPay 而不假装成功。
        return Task.FromResult(new PaymentQueryResult { State = PaymentTradeState.NotPay });
    }

    public Task CloseAsync(string orderNo, CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>订单号、金额、时间戳三段的 HMAC-SHA256。</summary>
    public static string ComputeSign(string secret, string orderNo, decimal paidAmount, long timestamp)
    {
        // Example: order "E001", amount 749.5 and timestamp 1700000000 give the payload
        // "E001|749.50|1700000000"; the fixed "0.00" invariant format makes 749.5 and 749.50 sign
        // the same under any culture.
        var payload = $"{orderNo}|{PaidAmountText(paidAmount)}|{timestamp}";
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// A whitespace-only configuration value counts as missing.
    /// </summary>
    private string Secret => _configuration[SecretConfigKey].IsNullOrWhiteSpace()
        ? DevSecret
        : _configuration[SecretConfigKey]!;

    private static string PaidAmountText(decimal paidAmount)
        => paidAmount.ToString("0.00", CultureInfo.InvariantCulture);
}

/*
 * Carries what a gateway returns on payment creation: its name, a scan-code payload, an optional
 * H5 redirect and an expiry.
 */
using System;

namespace RenraTia.Payments;

public class CreatePaymentResult
{
    /// <summary>Gateway that produced this payment.</summary>
    public string Provider { get; set; } = null!;

    /// <summary>扫码支付内容。</summary>
    public string? CodeUrl { get; set; }

    /// <summary>H5 支付跳转地址。</summary>
    public string? PayUrl { get; set; }

    public DateTime? ExpireTime { get; set; }
}

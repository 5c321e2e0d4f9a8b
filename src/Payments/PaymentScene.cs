/*
 * The scenes a payment can be created in: WeChat JSAPI (in the WeChat browser), H5 (a mobile
 * browser redirect) and native scan-code.
 */
namespace RenraTia.Payments;

public enum PaymentScene
{
    WeChatJsApi = 1,
    WeChatH5 = 2,
    /// <summary>扫码支付。</summary>
    WeChatNative = 3
}

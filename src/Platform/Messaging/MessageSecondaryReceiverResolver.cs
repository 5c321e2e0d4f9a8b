/*
 * Picks the address a secondary copy goes to, using the send request. It returns null when nothing
 * fits, which makes the dispatcher skip that channel.
 */
using System;
using System.Linq;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 解析某一次要通道的实际投递地址（如向企业微信 Webhook 投递的 URL）。
/// 优先取调用方在 <see cref="MessageSendRequest.SecondaryReceivers"/> 中为该通道显式
/// 覆盖的接收方，否则按通道类型从请求上下文中推断。
/// </summary>
public static class MessageSecondaryReceiverResolver
{
    public static string? Resolve(MessageChannel channel, MessageSendRequest request)
    {
        if (request.SecondaryReceivers.TryGetValue(channel, out var explicitReceiver)
            && !string.IsNullOrWhiteSpace(explicitReceiver))
        {
            return explicitReceiver.Trim();
        }

        // In-app copies need a user id. An explicit InAppReceiverUserId wins; otherwise the
        // primary receiver is reused only if it parses as a Guid.
        if (channel == MessageChannel.InApp)
        {
            if (request.InAppReceiverUserId.HasValue)
            {
                return request.InAppReceiverUserId.Value.ToString();
            }

            // 非 GUID 的接收方（如邮箱/手机号）视为无可用站内接收人。
            return Guid.TryParse(request.Receiver, out _) ? request.Receiver : null;
        }

        if (string.IsNullOrWhiteSpace(request.Receiver))
        {
            return null;
        }

        var fallback = request.Receiver;
        // Other channels reuse the primary receiver after a plausibility check. Email needs an '@'
        // and Sms needs digits with an optional leading '+', so "+12345" passes and "123-45" does
        // not. Any other channel takes the receiver unchanged.
        return channel switch
        {
            MessageChannel.Email => fallback.Contains('@') ? fallback : null,
            MessageChannel.Sms => fallback.All(char.IsDigit) || fallback.TrimStart('+').All(char.IsDigit)
                ? fallback
                : null,
            _ => fallback
        };
    }
}

/*
 * Sms channel sender that delegates to whatever gateway ISmsGatewayResolver returns. It passes the
 * resolver's options along with the phone, content and template code.
 */
using System;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging.Sms;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 短信发件通道：通过 <see cref="ISmsGatewayResolver"/> 解析当前配置的短信网关并发送。
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class SmsMessageSender : IMessageSender, ITransientDependency
{
    private readonly ISmsGatewayResolver _resolver;

    public SmsMessageSender(ISmsGatewayResolver resolver)
    {
        _resolver = resolver;
    }

    public MessageChannel Channel => MessageChannel.Sms;

    public async Task<bool> IsConfiguredAsync()
    {
        // Configured means a gateway resolves at this moment; SendAsync asks the resolver again.
        return await _resolver.ResolveAsync() is not null;
    }

    public async Task SendAsync(MessageSendingContext context)
    {
        var gateway = await _resolver.ResolveAsync();
        var options = await _resolver.GetOptionsAsync();

        // Checked again because the resolver is called afresh at send time. The exception names
        // the configured provider and, like any sender exception, leads to a retry.
        if (gateway is null)
        {
            throw new BusinessException("RenraTia:SmsGatewayNotConfigured")
                .WithData("Provider", options.Provider);
        }

        await gateway.SendAsync(options, new SmsSendRequest
        {
            Phone = context.Receiver,
            Content = context.Content,
            TemplateCode = context.TemplateCode
        });
    }
}

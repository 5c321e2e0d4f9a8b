/*
 * Sends a message as an HTML email through IEmailSender. The channel counts as configured only
 * when the SMTP settings carry both a host and a default sender address.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Emailing;
using Volo.Abp.Emailing.Smtp;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 邮件通道发送器。正文按 HTML 发送，复用 ABP 自带的邮件发送管线（<see cref="IEmailSender"/>），
/// SMTP 配置（<see cref="ISmtpEmailSenderConfiguration"/>）即为通道可用的判断依据，
/// 不再多维护一套独立开关。
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class EmailMessageSender : IMessageSender, ITransientDependency
{
    private readonly IEmailSender _emailSender;
    private readonly ISmtpEmailSenderConfiguration _smtpConfiguration;

    /// <summary>构造。</summary>
    public EmailMessageSender(IEmailSender emailSender, ISmtpEmailSenderConfiguration smtpConfiguration)
    {
        _emailSender = emailSender;
        _smtpConfiguration = smtpConfiguration;
    }

    /// <inheritdoc />
    public MessageChannel Channel => MessageChannel.Email;

    /// <summary>SMTP 至少要有宿主与默认发件人才算已配置。</summary>
    public async Task<bool> IsConfiguredAsync()
    {
        var host = await _smtpConfiguration.GetHostAsync();
        var from = await _smtpConfiguration.GetDefaultFromAddressAsync();

        // Both values are required, so a host without a From address still reports the channel as
        // unusable.
        return !host.IsNullOrWhiteSpace() && !from.IsNullOrWhiteSpace();
    }

    /// <inheritdoc />
    public async Task SendAsync(MessageSendingContext context)
    {
        // Throws for a null or blank receiver before anything is sent; the receiver is passed
        // through unchanged as the To address.
        Check.NotNullOrWhiteSpace(context.Receiver, nameof(context.Receiver));

        // A missing subject falls back to a fixed English title, and the content is sent as it is.
        await _emailSender.SendAsync(
            to: context.Receiver!,
            subject: context.Subject ?? MessageConsts.DefaultEmailSubject,
            body: context.Content,
            isBodyHtml: true
        );
    }
}

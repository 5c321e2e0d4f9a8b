/*
 * Aggregate holding a message template for a tenant or for the host. It stores a code, a name, the
 * primary channel, an optional subject, a Scriban body and an optional comma-separated list of
 * extra channels. The constructor and Update run the same setters, so code, name and body are
 * always non-blank and within their length limits. Secondary channels are stored trimmed or as
 * null, and GetSecondaryChannelList turns that text into the channel list the dispatcher iterates.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 消息模板：定义消息的发送通道、主题与Scriban模板正文。
/// </summary>
public class MessageTemplate : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Null marks a host template, which serves as the fallback for any tenant without its own
    /// template of the same code.
    /// </summary>
    public Guid? TenantId { get; private set; }

    /// <summary>模板编码，如 "Basic.UserCreated"，用于按业务触发消息。</summary>
    public string Code { get; private set; } = null!;

    public string Name { get; private set; } = null!;

    /// <summary>消息发送通道（邮件/站内信……）。</summary>
    public MessageChannel Channel { get; private set; }

    /// <summary>
    /// 次要通道（逗号分隔的 <see cref="MessageChannel"/> 名称，如 "Email,WeCom"），
    /// 可选。主通道照常投递之外，每个次要通道再额外投递一份副本。
    /// 为空表示不复制。
    /// </summary>
    public string? SecondaryChannels { get; private set; }

    /// <summary>邮件主题；其他通道可为空。</summary>
    public string? Subject { get; private set; }

    /// <summary>消息正文（Scriban 模板表达式）。</summary>
    public string Content { get; private set; } = null!;

    /// <summary>备注说明。</summary>
    public string? Description { get; private set; }

    /// <summary>
    /// An inactive template is still found, but it makes the dispatcher throw instead of sending.
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// Parameterless constructor that performs none of the validation below.
    /// </summary>
    protected MessageTemplate()
    {
    }

    public MessageTemplate(
        Guid id,
        string code,
        string name,
        MessageChannel channel,
        string content,
        string? subject = null,
        string? description = null,
        bool isActive = true,
        string? secondaryChannels = null)
        : base(id)
    {
        SetCode(code);
        SetName(name);
        SetContent(content);
        Channel = channel;
        Subject = subject;
        Description = description;
        IsActive = isActive;
        SetSecondaryChannels(secondaryChannels);
    }

    /// <summary>
    /// Replaces every editable field at once. Leaving out secondaryChannels clears them, because
    /// the default null is stored as null.
    /// </summary>
    public MessageTemplate Update(
        string code,
        string name,
        MessageChannel channel,
        string content,
        string? subject,
        string? description,
        bool isActive,
        string? secondaryChannels = null)
    {
        SetCode(code);
        SetName(name);
        SetContent(content);
        Channel = channel;
        Subject = subject;
        Description = description;
        IsActive = isActive;
        SetSecondaryChannels(secondaryChannels);
        return this;
    }

    /// <summary>解析次要通道列表（忽略未知/重复/与主通道相同的值）。</summary>
    public IReadOnlyList<MessageChannel> GetSecondaryChannelList()
    {
        if (string.IsNullOrWhiteSpace(SecondaryChannels))
        {
            return Array.Empty<MessageChannel>();
        }

        var result = new List<MessageChannel>();
        // Entries are trimmed, blank ones are dropped, and names match case-insensitively.
        // Example: with primary Email, " sms, Email ,SMS,Foo" yields only [Sms].
        foreach (var raw in SecondaryChannels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<MessageChannel>(raw, ignoreCase: true, out var channel)
                && channel != Channel
                && !result.Contains(channel))
            {
                result.Add(channel);
            }
        }

        return result;
    }

    public void SetSecondaryChannels(string? value)
    {
        // Length is checked on the raw value before trimming, so padding counts toward the 128
        // limit; blank input is stored as null.
        Check.Length(value, nameof(SecondaryChannels), MessageTemplateConsts.SecondaryChannelsMaxLength);
        SecondaryChannels = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private void SetCode(string code)
    {
        // Check.NotNullOrWhiteSpace throws for null, blank, or longer than 128 characters, and
        // returns the value otherwise.
        Code = Check.NotNullOrWhiteSpace(code, nameof(code), MessageTemplateConsts.CodeMaxLength);
    }

    private void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), MessageTemplateConsts.NameMaxLength);
    }

    private void SetContent(string content)
    {
        Content = Check.NotNullOrWhiteSpace(content, nameof(content), MessageTemplateConsts.ContentMaxLength);
    }
}

/*
 * Holds the data shapes for the unified send path: a request naming a template, receivers and
 * render model; the per-channel context a sender receives after rendering; and the result of one
 * delivery with its log Id and status.
 */
using System;
using System.Collections.Generic;

namespace RenraTia.Platform.Messaging;

/// <summary>发送上下文。<see cref="Receiver"/> 按通道解释：邮件=邮箱、系统消息=用户 Id。</summary>
public class MessageSendingContext
{
    /// <summary>收件人地址；系统消息通道可留空。</summary>
    public string? Receiver { get; set; }

    /// <summary>消息标题。</summary>
    public string? Subject { get; set; }

    /// <summary>正文（HTML，由模板渲染得到）。</summary>
    public string? Content { get; set; }

    /// <summary>模板编码（如 CAPTCHA、NOTICE）。</summary>
    public string? TemplateCode { get; set; }
}

/// <summary>一次统一下发的请求。</summary>
public class MessageSendRequest
{
    /// <summary>消息模板编码。</summary>
    public string TemplateCode { get; set; } = null!;

    /// <summary>接收人。</summary>
    public string? Receiver { get; set; }

    /// <summary>系统消息目标用户 Id。</summary>
    public Guid? InAppReceiverUserId { get; set; }

    /// <summary>按此通道发送；null = 不限定通道。</summary>
    public MessageChannel? Channel { get; set; }

    /// <summary>覆盖模板主题；null = 用模板主题。</summary>
    public string? SubjectOverride { get; set; }

    /// <summary>每通道二级接收人。</summary>
    public Dictionary<MessageChannel, string> SecondaryReceivers { get; set; } = new();

    /// <summary>模板渲染数据（`{{key}}` 占位符）。</summary>
    public Dictionary<string, object> Model { get; set; } = new();
}

/// <summary>一次下发的结果：日志 Id + 最终状态。</summary>
public class MessageSendResult
{
    /// <summary>
    /// Id of the log record written for this delivery.
    /// </summary>
    public Guid LogId { get; set; }

    public MessageChannel Channel { get; set; }

    public MessageSendStatus Status { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Derived from Status alone: only Success counts, and every other status is a failure, even
    /// one without an error message.
    /// </summary>
    public bool IsSuccess => Status == MessageSendStatus.Success;
}

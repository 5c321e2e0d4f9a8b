/*
 * Record of one message on one channel. It is created Pending and moved by its methods to Success,
 * Skipped, Failed, or back to Pending for a retry. Subject and content are stored already
 * rendered, so retries resend exactly the original text. Every terminal method clears
 * NextRetryTime, and stored error or reason text is cut to 2000 characters.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 消息发送日志：记录每一次消息通过某渠道发送的结果，便于审计与重发。
/// </summary>
public class MessageLog : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>触发本次发送的模板编码。</summary>
    public string TemplateCode { get; private set; } = null!;

    public MessageChannel Channel { get; private set; }

    /// <summary>接收方（邮箱地址 / 手机号 / 用户 Id / Webhook 地址等）。</summary>
    public string Receiver { get; private set; } = null!;

    /// <summary>实际发送的主题（渲染后）。</summary>
    public string? Subject { get; private set; }

    /// <summary>实际发送的正文（渲染后）。</summary>
    public string? Content { get; private set; }

    public MessageSendStatus Status { get; private set; }

    public string? ErrorMessage { get; private set; }

    /// <summary>实际发送时间（成功时）。</summary>
    public DateTime? SentTime { get; private set; }

    /// <summary>已重试次数（首次发送未计入；重新入队重发时清零）。</summary>
    public int RetryCount { get; private set; }

    /// <summary>下一次允许重试的时间（处于 <see cref="MessageSendStatus.Pending"/> 时有效）。</summary>
    public DateTime? NextRetryTime { get; private set; }

    protected MessageLog()
    {
    }

    public MessageLog(Guid id, string templateCode, MessageChannel channel, string receiver, string? subject, string? content)
        : base(id)
    {
        TemplateCode = templateCode;
        Channel = channel;
        Receiver = receiver;
        Subject = subject;
        Content = content;
        Status = MessageSendStatus.Pending;
    }

    /// <summary>
    /// Clears any error left by earlier failed attempts but keeps RetryCount, so the log still
    /// shows how many retries success took.
    /// </summary>
    public void MarkSuccess(DateTime sentTime)
    {
        Status = MessageSendStatus.Success;
        SentTime = sentTime;
        ErrorMessage = null;
        NextRetryTime = null;
    }

    public void MarkFailed(string? error)
    {
        Status = MessageSendStatus.Failed;
        ErrorMessage = Truncate(error, MessageLogConsts.ErrorMaxLength);
        NextRetryTime = null;
    }

    public void MarkSkipped(string? reason)
    {
        Status = MessageSendStatus.Skipped;
        ErrorMessage = Truncate(reason, MessageLogConsts.ErrorMaxLength);
        NextRetryTime = null;
    }

    /// <summary>
    /// 登记一次失败重试：累加重试次数、保持/回到待投递状态并记录下次重试时间。
    /// 超过最大重试次数则返回 false，由调用方转为终态失败。
    /// </summary>
    public bool ScheduleRetry(string? error, DateTime nextRetryTime)
    {
        // At most five retries are granted. When RetryCount is already 5 the call returns false
        // and changes nothing, and the caller marks the log Failed.
        if (RetryCount + 1 > MessageLogConsts.MaxRetryCount)
        {
            return false;
        }

        RetryCount++;
        Status = MessageSendStatus.Pending;
        ErrorMessage = Truncate(error, MessageLogConsts.ErrorMaxLength);
        NextRetryTime = nextRetryTime;
        return true;
    }

    /// <summary>
    /// 将已终态的记录重新放入发件箱等待立即重发（重置重试计数）。
    /// </summary>
    public void EnqueueForResend(DateTime now)
    {
        // ErrorMessage and SentTime keep their old values. Only the retry state is reset, which
        // makes the log due at the next scan.
        RetryCount = 0;
        Status = MessageSendStatus.Pending;
        NextRetryTime = now;
    }

    private static string Truncate(string value, int maxLength)
    {
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}

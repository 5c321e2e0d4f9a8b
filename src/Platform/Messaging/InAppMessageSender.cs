/*
 * Delivers a message by creating a system notice, publishing it immediately and inserting it; the
 * receiver string is read as a user Id.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 站内信（系统通知）通道发送器。接收人按 <see cref="IMessageSender"/> 约定解释为用户 Id
/// （字符串）：有有效 GUID 时关联到该用户，否则不指定接收用户。
/// 消息创建后立即发布。
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class InAppMessageSender : IMessageSender, ITransientDependency
{
    private readonly IRepository<SysNotice, Guid> _noticeRepository;

    private readonly IGuidGenerator _guidGenerator;

    private readonly IClock _clock;

    /// <summary>构造。</summary>
    public InAppMessageSender(IRepository<SysNotice, Guid> noticeRepository,
        IGuidGenerator guidGenerator,
        IClock clock)
    {
        _noticeRepository = noticeRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
    }

    /// <inheritdoc />
    public MessageChannel Channel => MessageChannel.InApp;

    /// <summary>站内信通道落库即可，无需额外配置。</summary>
    public Task<bool> IsConfiguredAsync() => Task.FromResult(true);

    /// <inheritdoc />
    public async Task SendAsync(MessageSendingContext context)
    {
        // Blank or non-GUID receiver text is ignored and leaves the notice without a specific
        // user, so 'abc' yields null and a valid GUID string yields that user.
        Guid? receiverUserId = null;
        if (!context.Receiver.IsNullOrWhiteSpace()
            && Guid.TryParse(context.Receiver, out var parsedUserId))
        {
            receiverUserId = parsedUserId;
        }

        // A missing subject falls back to a fixed title; a parsed user id targets that user, anyone
        // else gets a notice for all, and the notice is never pinned.
        var notice = new SysNotice(
            _guidGenerator.Create(),
            context.Subject ?? MessageConsts.DefaultInAppTitle,
            context.Content,
            NoticeType.System,
            isTop: false,
            targetUserId: receiverUserId,
            targetType: receiverUserId.HasValue ? NoticeTargetType.User : NoticeTargetType.All);

        // Publishing before the insert means the notice is stored already published, stamped with
        // the clock's current time.
        notice.Publish(_clock.Now);

        // autoSave flushes at once, so the notice is persisted by the time SendAsync returns.
        await _noticeRepository.InsertAsync(notice, autoSave: true);
    }
}

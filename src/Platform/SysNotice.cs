/*
 * Represents a notice that can be pinned, published and revoked. It can target everyone, one user,
 * or a role or organization unit identified by a key. The constructor and Update call the same
 * setters, so both apply identical validation and target normalization. Publishing only sets the
 * flag and stamps the time; read tracking lives in SysNoticeRead.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform;

public class SysNotice : FullAuditedAggregateRoot<Guid>
{
    /// <summary>标题</summary>
    public string Title { get; private set; }

    /// <summary>正文内容</summary>
    public string Content { get; private set; }

    /// <summary>类型</summary>
    public NoticeType Type { get; private set; }

    /// <summary>是否置顶</summary>
    public bool IsTop { get; private set; }

    /// <summary>是否已发布</summary>
    public bool IsPublished { get; private set; }

    /// <summary>发布时间</summary>
    public DateTime? PublishTime { get; private set; }

    /// <summary>定向收件用户</summary>
    public Guid? TargetUserId { get; private set; }

    /// <summary>收件范围类型</summary>
    public NoticeTargetType TargetType { get; private set; }

    /// <summary>按角色或组织单元定向时的键（与 TargetType 搭配使用）</summary>
    public string? TargetKey { get; private set; }

    protected SysNotice()
    {
    }

    public SysNotice(Guid id, string title, string content,
        NoticeType type = NoticeType.Notice, bool isTop = false,
        Guid? targetUserId = null,
        NoticeTargetType targetType = NoticeTargetType.All,
        string? targetKey = null) : base(id)
    {
        // The title must be non-blank and at most 256 characters; the content must be non-blank
        // and at most 8000.
        SetTitle(title);
        SetContent(content);

        Type = type;
        IsTop = isTop;
        SetTarget(targetType, targetUserId, targetKey);
    }

    /// <summary>
    /// Returns the same instance so calls can be chained.
    /// </summary>
    public SysNotice Update(string title, string content, NoticeType type, bool isTop, Guid? targetUserId,
        NoticeTargetType targetType = NoticeTargetType.All, string? targetKey = null)
    {
        SetTitle(title);
        SetContent(content);

        Type = type;
        IsTop = isTop;
        SetTarget(targetType, targetUserId, targetKey);
        return this;
    }

    /// <summary>发布公告。</summary>
    public void Publish(DateTime now)
    {
        // Calling this again overwrites PublishTime with the new time.
        IsPublished = true;
        PublishTime = now;
    }

    /// <summary>撤回已发布公告。</summary>
    public void Revoke()
    {
        // Revoking clears the time, so a later Publish stamps a fresh one.
        IsPublished = false;
        PublishTime = null;
    }

    private void SetTitle(string title)
    {
        Title = Check.NotNullOrWhiteSpace(title, nameof(title), NoticeConsts.TitleMaxLength);
    }

    private void SetContent(string content)
    {
        Content = Check.NotNullOrWhiteSpace(content, nameof(content), NoticeConsts.ContentMaxLength);
    }

    private void SetTarget(NoticeTargetType targetType, Guid? targetUserId, string? targetKey)
    {
        // Each branch clears the field its target does not use, so values from an earlier target
        // do not linger; for example, switching from User to Role drops TargetUserId.
        switch (targetType)
        {
            case NoticeTargetType.User:
                Check.NotNull(targetUserId, nameof(targetUserId));
                TargetUserId = targetUserId;
                TargetKey = null;
                break;
            case NoticeTargetType.Role:
            case NoticeTargetType.OrganizationUnit:
                Check.NotNullOrWhiteSpace(targetKey, nameof(targetKey), NoticeConsts.TargetKeyMaxLength);
                TargetUserId = null;
                TargetKey = targetKey!.Trim();
                break;
            // Any other value, including All, is normalized to All with both fields cleared. This
            // branch returns before the final assignment.
            default:
                TargetType = NoticeTargetType.All;
                TargetUserId = null;
                TargetKey = null;
                return;
        }

        TargetType = targetType;
    }
}

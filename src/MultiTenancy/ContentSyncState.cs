/*
 * Stores a sync watermark for one textbook in one target database: the content version that last
 * reached that database and when it arrived. A row is created through the checking constructor.
 * After that, only UpdateVersion changes it, and it refuses to move the row to a different
 * textbook. As a full-audited aggregate root, it also carries ABP's creation, modification and
 * soft-delete audit fields.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 从主站推送到某个租户库里的教材最后一次成功传输的水位记录：
/// 每个教材一行，记录目标库、教材 Id、内容版本与同步时间。
/// </summary>
public class ContentSyncState : FullAuditedAggregateRoot<Guid>
{
    /// <summary>
    /// 被成功推送进租户库的主站教材 Id。与 ContentVersion 一起构成推送水位。
    /// </summary>
    public virtual int TextbookId { get; protected set; }

    /// <summary>
    /// This is the name of the tenant database the textbook was pushed into. The constructor
    /// requires it to be non-blank and at most 79 characters, and nothing here changes it later.
    /// </summary>
    public virtual string DatabaseName { get; protected set; } = string.Empty;

    /// <summary>
    /// 该次成功推送的内容版本（最长 32 个字符）。
    /// </summary>
    public virtual string ContentVersion { get; protected set; } = string.Empty;

    /// <summary>
    /// 本次同步成功的时间。
    /// </summary>
    public virtual DateTime SyncedAt { get; protected set; }

    // 供 ORM / 反序列化使用的构造函数。
    protected ContentSyncState()
    {
    }

    public ContentSyncState(Guid id, string databaseName, int textbookId, string contentVersion, DateTime syncedAt)
        : base(id)
    {
        Check.NotNullOrWhiteSpace(databaseName, nameof(databaseName));
        Check.NotNullOrWhiteSpace(contentVersion, nameof(contentVersion));
        Check.Length(databaseName, nameof(databaseName), 79);
        Check.Length(contentVersion, nameof(contentVersion), 32);

        DatabaseName = databaseName;
        TextbookId = textbookId;
        ContentVersion = contentVersion;
        SyncedAt = syncedAt;
    }

    /// <summary>
    /// 把同一教材的水位更新到新的内容版本与同步时间；教材不一致时抛出 ArgumentException。
    /// </summary>
    public ContentSyncState UpdateVersion(int textbookId, string contentVersion, DateTime syncedAt)
    {
        Check.NotNullOrWhiteSpace(contentVersion, nameof(contentVersion));
        Check.Length(contentVersion, nameof(contentVersion), 32);

        // The textbook id is passed again only as a guard, so a caller holding the wrong row fails
        // instead of overwriting another textbook's watermark.
        if (textbookId != TextbookId)
        {
            throw new ArgumentException(
                $"同步状态行的教材不一致：行内为 {TextbookId}，传入为 {textbookId}。",
                nameof(textbookId));
        }

        ContentVersion = contentVersion;
        SyncedAt = syncedAt;
        return this;
    }
}

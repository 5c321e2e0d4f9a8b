/*
 * Records that one user has read one notice, linked by NoticeId and UserId, with the creation
 * audit time marking when.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform;

public class SysNoticeRead : CreationAuditedEntity<Guid>
{
    public Guid NoticeId { get; set; }
    public Guid UserId { get; set; }

    protected SysNoticeRead()
    {
    }

    public SysNoticeRead(Guid id, Guid noticeId, Guid userId)
        : base(id)
    {
        NoticeId = noticeId;
        UserId = userId;
    }
}

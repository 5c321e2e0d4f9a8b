/*
 * Records that a tenant may use one textbook. The grant has its own Guid key and full auditing
 * with soft delete, and its constructor sets only the id and textbook, leaving TenantId untouched.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材租户授权
/// </summary>
public class TenantTextbookGrant : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public int TextbookId { get; protected set; }

    protected TenantTextbookGrant()
    {
    }

    public TenantTextbookGrant(
        Guid id,
        int textbookId) : base(id)
    {
        TextbookId = textbookId;
    }
}

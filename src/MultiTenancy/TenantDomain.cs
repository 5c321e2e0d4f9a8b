/*
 * Models one host name bound to a tenant, with chainable mutators that change this instance and
 * return it. Setters are protected, so state changes only through these methods or when the ORM
 * loads the entity. The constructor and ChangeHost require a non-blank host of 1 to 253 characters
 * but store it as given, while a redirect target is trimmed and lowercased. IsPlatformDomain is
 * set only at construction; TenantDatabaseManager reads it to refuse database changes for that
 * tenant.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户绑定的访问域名（Host）。
/// </summary>
public class TenantDomain : FullAuditedAggregateRoot<Guid>
{
    /// <summary>所属租户。</summary>
    public virtual Guid TenantId { get; protected set; }

    /// <summary>访问域名。</summary>
    public virtual string Host { get; protected set; } = string.Empty;

    /// <summary>入口类型。</summary>
    public virtual TenantEntryType Entry { get; protected set; }

    /// <summary>主域提示。</summary>
    public virtual bool IsPrimary { get; protected set; }

    /// <summary>停用后解析视作不存在。</summary>
    public virtual bool IsActive { get; protected set; }

    /// <summary>平台域标记。</summary>
    public virtual bool IsPlatformDomain { get; protected set; }

    /// <summary>跳转目标域名（小写）。</summary>
    public virtual string? RedirectToHost { get; protected set; }

    /// <summary>证书到期日。</summary>
    public virtual DateTime? CertificateExpiresAt { get; protected set; }

    /// <summary>最近一次解析失败的时间。</summary>
    public virtual DateTime? LastResolveFailedAt { get; protected set; }

    /// <summary>
    /// Parameterless constructor for the ORM when it loads stored rows.
    /// </summary>
    protected TenantDomain()
    {
    }

    public TenantDomain(
        Guid id,
        Guid tenantId,
        string host,
        TenantEntryType entry,
        bool isActive = true,
        bool isPrimary = false,
        bool isPlatformDomain = false)
        : base(id)
    {
        Check.NotNullOrWhiteSpace(host, nameof(host));
        // 253 is the DNS limit on a full host name; the length is checked on the untrimmed value.
        Check.Length(host, nameof(host), 253, 1);
        TenantId = tenantId;
        // Stored without trimming or case change.
        Host = host;
        Entry = entry;
        IsActive = isActive;
        IsPrimary = isPrimary;
        IsPlatformDomain = isPlatformDomain;
    }

    public TenantDomain Activate()
    {
        IsActive = true;
        return this;
    }

    public TenantDomain Deactivate()
    {
        // A deactivated domain stays stored; TenantDomainLookup returns null for it.
        IsActive = false;
        return this;
    }

    public TenantDomain SetPrimary(bool isPrimary)
    {
        IsPrimary = isPrimary;
        return this;
    }

    /// <summary>换域名。</summary>
    public TenantDomain ChangeHost(string host)
    {
        Check.NotNullOrWhiteSpace(host, nameof(host));
        Check.Length(host, nameof(host), 253, 1);
        Host = host;
        return this;
    }

    /// <summary>换入口类型。</summary>
    public TenantDomain ChangeEntry(TenantEntryType entry)
    {
        Entry = entry;
        return this;
    }

    /// <summary>设/清跳转目标：传空即清除语义。</summary>
    public TenantDomain SetRedirectTarget(string? redirectToHost)
    {
        // Null, "" or whitespace all clear the target.
        if (string.IsNullOrWhiteSpace(redirectToHost))
        {
            RedirectToHost = null;
        }
        else
        {
            // The length is checked before trimming, so 250 characters plus four spaces (254) are
            // rejected although the trimmed value would fit.
            Check.Length(redirectToHost, nameof(redirectToHost), 253);
            RedirectToHost = redirectToHost.Trim().ToLowerInvariant();
        }
        return this;
    }

    /// <summary>证书到期日回灌：传空表示尚无证书。</summary>
    public TenantDomain SetCertificateExpiresAt(DateTime? expiresAt)
    {
        CertificateExpiresAt = expiresAt;
        return this;
    }

    /// <summary>记录解析失败的时间。</summary>
    public TenantDomain MarkResolveFailed(DateTime failedAt)
    {
        // Overwrites any earlier time, so only the latest failure is kept.
        LastResolveFailedAt = failedAt;
        return this;
    }

    /// <summary>清除解析失败标记。</summary>
    public TenantDomain ClearResolveFailure()
    {
        LastResolveFailedAt = null;
        return this;
    }
}

/*
 * Copies the routing fields of a TenantDomain entity into a plain object for the domain resolver
 * cache, so cached values hold no reference to the entity.
 */
using System;

namespace RenraTia.MultiTenancy;

/// <summary>
/// Passive projection of a <see cref="TenantDomain"/> used by the tenant
/// domain resolver cache. It carries only plain domain-binding fields.
/// </summary>
public class TenantDomainInfo
{
    public Guid Id { get; set; }

    public Guid TenantId { get; set; }

    public string Host { get; set; } = string.Empty;

    public TenantEntryType Entry { get; set; }

    public bool IsActive { get; set; }

    public bool IsPlatformDomain { get; set; }

    /// <summary>
    /// This is copied as is from the entity and may be null.
    /// </summary>
    public string RedirectToHost { get; set; }

    /// <summary>
    /// Copies field by field, so a property added to TenantDomainInfo needs a matching line here;
    /// otherwise it stays at its default in every cached entry.
    /// </summary>
    public static TenantDomainInfo FromEntity(TenantDomain entity)
    {
        return new TenantDomainInfo
        {
            Id = entity.Id,
            TenantId = entity.TenantId,
            Host = entity.Host,
            Entry = entity.Entry,
            IsActive = entity.IsActive,
            IsPlatformDomain = entity.IsPlatformDomain,
            RedirectToHost = entity.RedirectToHost
        };
    }
}

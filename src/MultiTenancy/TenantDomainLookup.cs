/*
 * Resolves a request host to tenant domain info, reading a distributed cache keyed by the
 * normalized host and falling back to a repository query across all tenants. Hits and misses alike
 * are cached for CacheSeconds, so a new, changed or reactivated domain can stay unseen for up to
 * that long unless InvalidateAsync is called with a host that normalizes to the same key. Inactive
 * domains are cached as misses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;

namespace RenraTia.MultiTenancy;

/// <summary>
/// ITenantDomainLookup 的默认实现：查询经分布式缓存（Host 维度，命中/未命中都缓存——
/// 恶意扫描不会打穿到数据库）；域名停用（IsActive=false）视同不存在。
/// 查询切到 host 上下文（跨租户全表命中）。
/// </summary>
public class TenantDomainLookup : ITenantDomainLookup, ITransientDependency
{
    /// <summary>
    /// Absolute lifetime of each cache entry, found or not.
    /// </summary>
    public const int CacheSeconds = 60;

    private readonly IRepository<TenantDomain, Guid> _tenantDomainRepository;
    private readonly IDistributedCache<TenantDomainCacheItem, string> _cache;
    private readonly ICurrentTenant _currentTenant;

    public TenantDomainLookup(
        IRepository<TenantDomain, Guid> tenantDomainRepository,
        IDistributedCache<TenantDomainCacheItem, string> cache,
        ICurrentTenant currentTenant)
    {
        _tenantDomainRepository = tenantDomainRepository;
        _cache = cache;
        _currentTenant = currentTenant;
    }

    /// <summary>归一化走 <see cref="TenantDomainParser.NormalizeHost"/> 唯一入口。</summary>
    public virtual async Task<TenantDomainInfo?> FindByHostAsync(string? host, CancellationToken cancellationToken = default)
    {
        var normalizedHost = TenantDomainParser.NormalizeHost(host);
        // A host that normalizes to "" returns null without touching the cache or the database.
        if (normalizedHost.Length == 0)
        {
            return null;
        }

        var cached = await _cache.GetAsync(normalizedHost, token: cancellationToken);
        if (cached != null)
        {
            // An entry with Found false is a cached miss and returns null without a query.
            return cached.Found ? cached.Info : null;
        }

        var entity = await FindEntityAsync(normalizedHost, cancellationToken);
        // An inactive domain becomes null here and is then cached as a miss, so calling Activate
        // alone takes effect only after expiry or invalidation.
        var info = entity == null || !entity.IsActive ? null : TenantDomainInfo.FromEntity(entity);

        // Absolute rather than sliding expiry, so each host is reloaded at most once per 60
        // seconds however often it is asked for.
        await _cache.SetAsync(
            normalizedHost,
            new TenantDomainCacheItem
            {
                Found = info != null,
                Info = info
            },
            new() { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(CacheSeconds) },
            token: cancellationToken);

        return info;
    }

    /// <summary>按归一化 Host 删缓存项；Key 与 <see cref="FindByHostAsync"/> 的写入完全一致。</summary>
    public virtual async Task InvalidateAsync(string? host, CancellationToken cancellationToken = default)
    {
        var normalizedHost = TenantDomainParser.NormalizeHost(host);
        if (normalizedHost.Length == 0)
        {
            return;
        }

        await _cache.RemoveAsync(normalizedHost, token: cancellationToken);
    }

    protected virtual async Task<TenantDomain?> FindEntityAsync(string normalizedHost, CancellationToken cancellationToken)
    {
        // Switches to the host context for the query; disposing the scope restores the caller's
        // tenant even if the query throws.
        using (_currentTenant.Change(null))
        {
            // Matches only when the stored Host equals the normalized form exactly.
            return await _tenantDomainRepository.FindAsync(x => x.Host == normalizedHost, includeDetails: false, cancellationToken: cancellationToken);
        }
    }
}

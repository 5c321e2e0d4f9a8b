/*
 * Wraps a domain lookup so that both a hit and a miss for a host can be cached.
 */
namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户域名解析结果的缓存项：既能缓存命中的域名信息，也能缓存"该 Host 没有域名记录"的负结果。
/// </summary>
public class TenantDomainCacheItem
{
    /// <summary>
    /// 是否找到该 Host 的域名记录；为 false 时表示负向缓存，Info 不携带数据。
    /// </summary>
    public bool Found { get; set; }

    /// <summary>
    /// Holds the domain data for a hit; a negative entry carries none.
    /// </summary>
    public TenantDomainInfo Info { get; set; }
}

/*
 * Stand-in for Volo.Abp.Caching: the typed distributed cache IDistributedCache<TCacheItem> /
 * IDistributedCache<TCacheItem, TKey> over Microsoft's IDistributedCache, which AbpCachingModule
 * registers as MemoryDistributedCache. Items are stored as JSON under "<item type>:<key>".
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Volo.Abp.Caching;

public interface IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    Task<TCacheItem?> GetAsync(TCacheKey key, CancellationToken token = default);

    Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, CancellationToken token = default);

    Task RemoveAsync(TCacheKey key, CancellationToken token = default);
}

public interface IDistributedCache<TCacheItem> : IDistributedCache<TCacheItem, string> where TCacheItem : class
{
}

public class DistributedCache<TCacheItem, TCacheKey> : IDistributedCache<TCacheItem, TCacheKey> where TCacheItem : class
{
    private readonly IDistributedCache _cache;

    public DistributedCache(IDistributedCache cache)
    {
        _cache = cache;
    }

    public async Task<TCacheItem?> GetAsync(TCacheKey key, CancellationToken token = default)
    {
        var bytes = await _cache.GetAsync(NormalizeKey(key), token);
        return bytes == null ? null : JsonSerializer.Deserialize<TCacheItem>(bytes);
    }

    public Task SetAsync(TCacheKey key, TCacheItem value, DistributedCacheEntryOptions? options = null, CancellationToken token = default)
    {
        return _cache.SetAsync(NormalizeKey(key), JsonSerializer.SerializeToUtf8Bytes(value),
            options ?? new DistributedCacheEntryOptions(), token);
    }

    public Task RemoveAsync(TCacheKey key, CancellationToken token = default)
    {
        return _cache.RemoveAsync(NormalizeKey(key), token);
    }

    private static string NormalizeKey(TCacheKey key) => typeof(TCacheItem).FullName + ":" + key;
}

public class DistributedCache<TCacheItem> : DistributedCache<TCacheItem, string>, IDistributedCache<TCacheItem>
    where TCacheItem : class
{
    public DistributedCache(IDistributedCache cache) : base(cache)
    {
    }
}

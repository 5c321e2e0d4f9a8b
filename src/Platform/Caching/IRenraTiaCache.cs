/*
 * Interfaces for the application cache and for tracking its keys. Entries are addressed by a cache
 * name plus a key, and a time to live is optional. ICacheKeyRegistry records keys per cache with
 * an optional expiry and forgets them one at a time, per cache or all at once. It also lists
 * entries and cache names.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenraTia.Platform.Caching
{
    public interface IRenraTiaCache
    {
        Task<T?> GetAsync<T>(string cacheName, string key);

        Task SetAsync<T>(string cacheName, string key, T value, TimeSpan? ttl = null);

        Task<T> GetOrAddAsync<T>(string cacheName, string key, Func<Task<T>> factory, TimeSpan? ttl = null);

        Task RemoveAsync(string cacheName, string key);

        Task ClearAsync(string cacheName);

        Task ClearAllAsync();
    }

    public interface ICacheKeyRegistry
    {
        void Track(string cacheName, string key, TimeSpan? expiresIn);

        void Touch(string cacheName, string key);

        void Forget(string cacheName, string key);

        void ForgetCache(string cacheName);

        void ForgetAll();

        IReadOnlyList<CacheEntryInfo> GetEntries(string? cacheName = null);

        IReadOnlyList<string> GetCacheNames();
    }
}

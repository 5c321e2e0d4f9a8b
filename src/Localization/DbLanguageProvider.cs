/*
 * Supplies ABP's language list from enabled AppLanguage rows. The provider is transient, but its
 * 30-second cache is static and shared by all instances. A double check around the lock means only
 * one caller queries the database when the cache expires. A failed read or an empty table returns
 * the configured languages without caching them, so the next call tries the database again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Volo.Abp.Localization;

namespace RenraTia.Localization;

/// <summary>
/// 用数据库中的启用语言实时提供语言清单，避免启动时一次性读取配置导致新增语言需要重启。
/// 结果在进程内短期缓存；读取失败或没有启用语言时回退到配置的语言列表。
/// </summary>
public class DbLanguageProvider : ILanguageProvider, ITransientDependency
{
    private static readonly SemaphoreSlim LoadLock = new(1, 1);
    private const int CacheTtlSeconds = 30;

    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IReadOnlyRepository<AppLanguage, Guid> _languageRepository;
    private readonly AbpLocalizationOptions _localizationOptions;

    private static IReadOnlyList<LanguageInfo>? _cached;
    /// <summary>
    /// Together with _cached, this decides freshness. Invalidate resets both so the next call
    /// reloads.
    /// </summary>
    private static DateTime _expireAtUtc = DateTime.MinValue;

    public DbLanguageProvider(
        IUnitOfWorkManager unitOfWorkManager,
        IReadOnlyRepository<AppLanguage, Guid> languageRepository,
        IOptions<AbpLocalizationOptions> localizationOptions)
    {
        _unitOfWorkManager = unitOfWorkManager;
        _languageRepository = languageRepository;
        _localizationOptions = localizationOptions.Value;
    }

    public async Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync()
    {
        // Fast path without the lock. For example, a list loaded at 10:00:00 UTC is returned until
        // 10:00:30.
        var cached = _cached;
        if (cached != null && DateTime.UtcNow < _expireAtUtc)
        {
            return cached;
        }

        await LoadLock.WaitAsync();
        try
        {
            cached = _cached;
            // Checked again after taking the lock, because another caller may have refreshed the
            // cache while this one waited.
            if (cached != null && DateTime.UtcNow < _expireAtUtc)
            {
                return cached;
            }

            List<AppLanguage> languages;
            try
            {
                // A new non-transactional unit of work keeps this read apart from any ambient one.
                using var uow = _unitOfWorkManager.Begin(
                    requiresNew: true,
                    isTransactional: false);
                languages = await _languageRepository.GetListAsync(x => x.IsEnabled);
                await uow.CompleteAsync();
            }
            catch
            {
                // Returning inside the try still runs finally, which releases the lock. This
                // fallback is not cached.
                return _localizationOptions.Languages;
            }

            if (languages.Count == 0)
            {
                return _localizationOptions.Languages;
            }

            var list = new List<LanguageInfo>();
            // Sorted by display name for a stable order. Any entry whose LanguageInfo cannot be
            // built is skipped.
            foreach (var language in languages.OrderBy(x => x.DisplayName))
            {
                try
                {
                    list.Add(new LanguageInfo(
                        language.CultureName,
                        language.CultureName,
                        language.DisplayName));
                }
                catch
                {
                    // 无效文化名称（如数据异常）直接跳过，避免影响其他语言。
                }
            }

            // Even an empty list, when every entry was skipped, is cached for 30 seconds.
            _cached = list;
            _expireAtUtc = DateTime.UtcNow.AddSeconds(CacheTtlSeconds);
            return list;
        }
        finally
        {
            LoadLock.Release();
        }
    }

    /// <summary>
    /// 语言列表变更后可调用，主动让缓存失效。
    /// </summary>
    public static void Invalidate()
    {
        // Clears without taking the lock, so a load already running can still store its result
        // after this call.
        _cached = null;
        _expireAtUtc = DateTime.MinValue;
    }
}

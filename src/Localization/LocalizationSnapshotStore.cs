/*
 * Serves texts from a static read-only snapshot keyed by "resource|culture". Start must be called
 * once with the root provider. It keeps a scope factory and starts a timer that loads at once and
 * then every 30 seconds, and TriggerReload queues an extra load. Each load reads the rows in a
 * fresh scope and unit of work, builds new dictionaries and then swaps one reference, so readers
 * never see a half-built snapshot. Until a load succeeds, every lookup misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;

namespace RenraTia.Localization;

/// <summary>
/// 本地化文本的缓存层。资源查找必须避免每次文本查找都连数据库：
/// 这里在应用启动后开启一个 30 秒轮询，由独立作用域加载全部文本的不可变快照。
/// </summary>
public static class LocalizationSnapshotStore
{
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> EmptySnapshot =
        new Dictionary<string, IReadOnlyDictionary<string, string>>();

    /// <summary>
    /// Serialises loads so that timer ticks and TriggerReload calls never overlap. A caller that
    /// arrives during a load waits, then runs its own.
    /// </summary>
    private static readonly SemaphoreSlim LoadLock = new(1, 1);

    /// <summary>
    /// Replaced as a whole by each successful load. Readers take the current reference without
    /// locking.
    /// </summary>
    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> _snapshot = EmptySnapshot;

    private static IServiceScopeFactory? _scopeFactory;

    private static Timer? _timer;

    /// <summary>
    /// 后台刷新周期：30 秒。
    /// </summary>
    public const int ReloadIntervalSeconds = 30;

    /// <summary>
    /// 启动后台刷新。不能依赖请求里的 scoped <see cref="IAbpLazyServiceProvider"/>：
    /// 当时的提供器位于请求作用域，请求结束后再读取其中的服务会报 IDisposable 已释放。
    /// </summary>
    public static void Start(IServiceProvider rootServiceProvider)
    {
        // A second Start is ignored and keeps the first scope factory and timer. After Stop clears
        // the timer, Start can run again.
        if (_timer != null)
        {
            return;
        }

        _scopeFactory = rootServiceProvider.GetRequiredService<IServiceScopeFactory>();
        // TimeSpan.Zero makes the first load start immediately. The callback discards the task,
        // which is why LoadSafeAsync must absorb its own errors.
        _timer = new Timer(
            _ => _ = LoadSafeAsync(),
            null,
            TimeSpan.Zero,
            TimeSpan.FromSeconds(ReloadIntervalSeconds));
    }

    public static void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public static void TriggerReload()
    {
        _ = Task.Run(LoadSafeAsync);
    }

    public static IReadOnlyDictionary<string, string>? GetTexts(string resourceName, string cultureName)
    {
        // The key is built exactly as the loader builds it. Comparison is case-insensitive, so
        // "RenraTia|en" and "renratia|EN" find the same group.
        if (!_snapshot.TryGetValue(resourceName + "|" + cultureName, out var texts))
        {
            return null;
        }

        return texts;
    }

    public static Task<IReadOnlyDictionary<string, string>> GetTextsAsync(
        string resourceName,
        string cultureName)
    {
        // Substitutes an empty dictionary, so the async path never returns null.
        return Task.FromResult(GetTexts(resourceName, cultureName) ?? new Dictionary<string, string>());
    }

    private static async Task LoadSafeAsync()
    {
        await LoadLock.WaitAsync();
        try
        {
            var scopeFactory = _scopeFactory;
            // Without Start there is no scope factory, so the load does nothing and the snapshot
            // stays unchanged.
            if (scopeFactory == null)
            {
                return;
            }

            try
            {
                List<AppLocalizationText> all;
                using (var scope = scopeFactory.CreateScope())
                {
                    var unitOfWorkManager = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>();
                    // requiresNew gives this read its own unit of work, separate from any ambient
                    // one.
                    using (var uow = unitOfWorkManager.Begin(requiresNew: true))
                    {
                        all = await scope.ServiceProvider
                            .GetRequiredService<IReadOnlyRepository<AppLocalizationText, Guid>>()
                            .GetListAsync(includeDetails: false);
                        await uow.CompleteAsync();
                    }
                }

                var grouped = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in all)
                {
                    var key = item.ResourceName + "|" + item.CultureName;
                    if (!grouped.TryGetValue(key, out var texts))
                    {
                        texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        grouped[key] = texts;
                    }

                    // Names compare case-insensitively. Two rows whose names differ only in case
                    // collapse into one entry, and the later row wins.
                    texts[item.Name] = item.Value;
                }

                // The reference is swapped only after grouping completes, so any exception leaves
                // the prior snapshot in place.
                _snapshot = grouped.ToDictionary(
                    x => x.Key,
                    x => (IReadOnlyDictionary<string, string>)x.Value,
                    StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // 后台运行期间由独立作用域安全加载；保存后会触发一次快速刷新。
                // The failure is logged and the prior snapshot stays.
                using var logScope = scopeFactory.CreateScope();
                logScope.ServiceProvider.GetService<ILoggerFactory>()?
                    .CreateLogger(typeof(LocalizationSnapshotStore)).LogWarning(ex, "Loading the localization texts failed.");
            }
        }
        finally
        {
            // Released in finally so that a failed or skipped load never blocks later ones.
            LoadLock.Release();
        }
    }
}

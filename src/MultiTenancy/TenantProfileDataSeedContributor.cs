/*
 * Backfills one operating profile row per tenant whenever seeding runs in the host context.
 * SeedHostAsync reads tenants, database rows, domains, profiles and, with the multi-tenant filter
 * off, subscriptions once each, and indexes them by tenant id. For each tenant it builds a
 * TenantModeFacts from those lookups and lets TenantProfileModeResolver decide the mode. Existing
 * profiles are saved only when the brand fill or the mode application reports a change, and
 * missing ones are inserted. ResolveHostServer and ResolveConfiguredBrand supply the host-server
 * fact and the brand name, and a final log line reports the counts.
 */
using RenraTia.Platform.Saas;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 把已有租户的运营档案回填成一行 <see cref="TenantProfile"/>。
///
/// <para><b>回填模式裁判</b>：不是固定写某一形态。四个可派生事实喂
/// <see cref="TenantProfileModeResolver"/>——①库行、②自有主机域、③订阅态；
/// ④同机规则的前置量 <b>宿主连接串 Host</b>。
/// </para>
///
/// <para><b>幂等</b>：已有档案只在模式裁判结果变化时校正；
/// 品牌牌名只在为空时弱补。重复运行结果一致。
/// </para>
/// </summary>
public class TenantProfileDataSeedContributor : IDataSeedContributor, ITransientDependency
{
    private readonly IRepository<TenantProfile, Guid> _profileRepository;
    private readonly IRepository<TenantDatabase, Guid> _databaseRepository;
    private readonly IRepository<TenantDomain, Guid> _domainRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly ITenantRepository _tenantRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly IConfiguration _configuration;
    private readonly ICurrentTenant _currentTenant;
    private readonly IDataFilter<IMultiTenant> _multiTenantFilter;
    private readonly TenantDomainSettings _domainSettings;
    private readonly ILogger<TenantProfileDataSeedContributor> _logger;

    public TenantProfileDataSeedContributor(
        IRepository<TenantProfile, Guid> profileRepository,
        IRepository<TenantDatabase, Guid> databaseRepository,
        IRepository<TenantDomain, Guid> domainRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        ITenantRepository tenantRepository,
        IGuidGenerator guidGenerator,
        IClock clock,
        IConfiguration configuration,
        ICurrentTenant currentTenant,
        IDataFilter<IMultiTenant> multiTenantFilter,
        IOptions<TenantDomainSettings> domainSettings,
        ILogger<TenantProfileDataSeedContributor> logger)
    {
        _profileRepository = profileRepository;
        _databaseRepository = databaseRepository;
        _domainRepository = domainRepository;
        _subscriptionRepository = subscriptionRepository;
        _tenantRepository = tenantRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _configuration = configuration;
        _currentTenant = currentTenant;
        _multiTenantFilter = multiTenantFilter;
        // The options value is read once here and reused for every tenant's IsPlatformSlug check.
        _domainSettings = domainSettings.Value;
        _logger = logger;
    }

    public async Task SeedAsync(DataSeedContext context)
    {
        // A tenant-scoped seed call would otherwise repeat the whole all-tenant backfill, so it
        // returns without reading anything.
        if (context.TenantId.HasValue)
        {
            // 只在宿主上下文执行回填。
            return;
        }

        // Forces host scope even when an ambient tenant is set; disposing the scope restores the
        // previous tenant.
        using (_currentTenant.Change(null))
        {
            await SeedHostAsync();
        }
    }

    private async Task SeedHostAsync()
    {
        var tenants = await _tenantRepository.GetListAsync();
        // With no tenants nothing else is read and no summary is logged.
        if (tenants.Count == 0)
        {
            return;
        }

        // 库行、域、档案与订阅各整读一次入索引，
        // 逐租户判形态只走内存查表。
        var tenantIds = tenants.Select(x => x.Id).ToHashSet();
        var databases = await _databaseRepository.GetListAsync();
        var domains = await _domainRepository.GetListAsync();
        var profiles = await _profileRepository.GetListAsync();
        // 订阅跨租户整读，需关闭多租户过滤。
        List<TenantSubscription> subscriptions;
        using (_multiTenantFilter.Disable())
        {
            subscriptions = await _subscriptionRepository.GetListAsync();
        }

        // When a tenant has several database rows, the newest by CreationTime wins: rows created
        // at T1 and at a later T2 yield the T2 row. Rows whose TenantId is not a known tenant are
        // dropped.
        var databaseByTenant = databases
            .Where(x => tenantIds.Contains(x.TenantId))
            .GroupBy(x => x.TenantId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.CreationTime).First());
        // Inactive domains are dropped here, so they count toward neither ActiveDomainCount nor
        // OwnDomainCount.
        var activeDomainsByTenant = domains
            .Where(x => tenantIds.Contains(x.TenantId) && x.IsActive)
            .GroupBy(x => x.TenantId)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Subscriptions with a null TenantId are skipped, and the newest one per tenant is kept.
        var subscriptionByTenant = subscriptions
            .Where(x => x.TenantId.HasValue && tenantIds.Contains(x.TenantId.Value))
            .GroupBy(x => x.TenantId!.Value)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.CreationTime).First());
        // ToDictionary throws if two profiles share a TenantId, which aborts the run before any
        // row is written.
        var profileByTenant = profiles
            .Where(x => tenantIds.Contains(x.TenantId))
            .ToDictionary(x => x.TenantId, x => x);

        // This is resolved once for all tenants and is null when the connection string is missing
        // or cannot be parsed.
        var hostServer = ResolveHostServer();
        // 弱补牌名用宿主配置的品牌映射。
        var brandMap = _configuration.GetSection("Branding:Tenants")
            .Get<Dictionary<string, string>>();
        // Every row written in this run gets the same timestamp.
        var utcNow = _clock.Now;
        var createdCount = 0;
        var brandFilledCount = 0;
        var modeCorrectedCount = 0;

        foreach (var tenant in tenants)
        {
            // A missing entry leaves the variable null, so the facts below become false, null or
            // zero.
            databaseByTenant.TryGetValue(tenant.Id, out var database);
            activeDomainsByTenant.TryGetValue(tenant.Id, out var activeDomains);
            subscriptionByTenant.TryGetValue(tenant.Id, out var subscription);
            // For example, three active domains of which one has Entry OwnDomain give
            // ActiveDomainCount 3 and OwnDomainCount 1.
            var inputs = new TenantModeFacts
            {
                HasDatabaseRow = database is not null,
                DatabaseStatus = database?.Status,
                // 同机规则的前置量：登记库主机与宿主连接串的 Host。
                DatabaseServer = database?.Server,
                HostServer = hostServer,
                ActiveDomainCount = activeDomains?.Count ?? 0,
                OwnDomainCount = activeDomains?.Count(x => x.Entry == TenantEntryType.OwnDomain) ?? 0,
                IsPlatformSlug = _domainSettings.IsPlatformSlug(tenant.Name),
                SubscriptionState = subscription?.Status,
            };
            var resolution = TenantProfileModeResolver.Resolve(inputs);
            var presetBrand = ResolveConfiguredBrand(tenant.Name, brandMap);

            if (profileByTenant.TryGetValue(tenant.Id, out var existing))
            {
                // 只写确有差异的行。
                var changed = false;
                // Both checks run as separate ifs, so one profile can raise both counters and is
                // still saved only once.
                if (existing.FillBrandNameIfEmpty(presetBrand))
                {
                    brandFilledCount++;
                    changed = true;
                }
                if (existing.ApplyModeResolution(resolution, utcNow))
                {
                    modeCorrectedCount++;
                    changed = true;
                }
                if (changed)
                {
                    // Each changed row is saved immediately instead of in one batch at the end.
                    await _profileRepository.UpdateAsync(existing, autoSave: true);
                }
                continue;
            }

            // New rows carry the fixed decisions text "Backfill".
            var decisions = "Backfill";
            var profile = new TenantProfile(
                _guidGenerator.Create(),
                tenant.Id,
                resolution,
                presetBrand,
                decisions,
                utcNow);
            await _profileRepository.InsertAsync(profile, autoSave: true);
            createdCount++;
        }

        // A null host is logged with a placeholder, so an unresolved connection string shows up in
        // the summary.
        _logger.LogInformation(
            "租户档案回填完成：租户 {Total} 个，新建 {Created} 行，补品牌 {BrandFilled} 行，模式校正 {ModeCorrected} 行；宿主 Host = {HostServer}。",
            tenants.Count,
            createdCount,
            brandFilledCount,
            modeCorrectedCount,
            hostServer ?? "(未解析)");
    }

    /// <summary>
    /// Returns null for a blank connection string and also for one that fails to parse. A parse
    /// failure is logged as a warning and not rethrown, so seeding continues with the host unknown.
    /// </summary>
    private string? ResolveHostServer()
    {
        var hostConnection = _configuration.GetConnectionString("Default");
        if (string.IsNullOrWhiteSpace(hostConnection))
        {
            return null;
        }
        try
        {
            return PostgresConnectionStringParts.Parse(hostConnection).Host;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "解析宿主连接串 Host 失败，同机判定按「未知主机」处理。");
            return null;
        }
    }

    /// <summary>
    /// Keys match tenant names ignoring case, and the first match with a non-blank value is
    /// returned trimmed. For example, tenant "north" with key "North" and value " North Campus "
    /// gives "North Campus". A match whose value is blank is skipped, and the method returns null
    /// when no key matches.
    /// </summary>
    private static string? ResolveConfiguredBrand(string tenantName, IReadOnlyDictionary<string, string>? brandMap)
    {
        if (brandMap is null || brandMap.Count == 0)
        {
            return null;
        }

        foreach (var (key, display) in brandMap)
        {
            if (string.Equals(key, tenantName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(display))
            {
                return display.Trim();
            }
        }

        return null;
    }
}

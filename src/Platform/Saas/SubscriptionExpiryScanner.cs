/*
 * Runs one pass over every tenant's active plan that has an end time: lapsed plans are downgraded
 * and reminders go out at chosen day marks. ScanAsync first lists candidates across all tenants in
 * a short unit of work with the tenant filter off. It then handles each candidate inside that
 * tenant's context and its own new unit of work, so a failure in one tenant is caught and counted
 * without stopping the rest. Lapsed plans go to HandleExpiredAsync, and both paths send through
 * NotifyAsync, which picks the tenant's earliest-created account. Counts and notes are gathered
 * into one SubscriptionExpiryScanResult that is returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 套餐到期巡检：扫描所有生效中的套餐，向“即将到期”以及“已到期”的租户
/// 发送消息。扫描时关闭多租户过滤，逐个切换到目标租户上下文处理。
/// <para>
/// 到期处理：已到期的租户被自动降级到兜底套餐，避免权益悬空。
/// 临近到期：按剩余天数档位推送提醒。
/// </para>
/// </summary>
public class SubscriptionExpiryScanner : ISubscriptionExpiryScanner, ITransientDependency
{
    /// <summary>套餐临近到期邮件模板编码。</summary>
    public const string ExpiringTemplateCode = "Subscription.Expiring";

    /// <summary>套餐已到期邮件模板编码。</summary>
    public const string ExpiredTemplateCode = "Subscription.Expired";

    /// <summary>默认提醒档位（剩余天数）。</summary>
    public static readonly int[] DefaultReminderDays = { 7, 3, 1, 0 };

    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<IdentityUser, Guid> _userRepository;
    private readonly IMessageDispatcher _dispatcher;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IDataFilter _dataFilter;
    private readonly IClock _clock;
    private readonly ILogger<SubscriptionExpiryScanner> _logger;

    public SubscriptionExpiryScanner(
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<IdentityUser, Guid> userRepository,
        IMessageDispatcher dispatcher,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore,
        IUnitOfWorkManager unitOfWorkManager,
        IDataFilter dataFilter,
        IClock clock,
        ILogger<SubscriptionExpiryScanner> logger)
    {
        _subscriptionRepository = subscriptionRepository;
        _editionRepository = editionRepository;
        _userRepository = userRepository;
        _dispatcher = dispatcher;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
        _unitOfWorkManager = unitOfWorkManager;
        _dataFilter = dataFilter;
        _clock = clock;
        _logger = logger;
    }

    public async Task<SubscriptionExpiryScanResult> ScanAsync(string fallbackEditionCode = "free", int[]? reminderDays = null)
    {
        // A null or empty array falls back to DefaultReminderDays, and duplicates are dropped, so
        // passing {3, 3, 1} gives the marks {3, 1}.
        var days = reminderDays is { Length: > 0 } ? reminderDays : DefaultReminderDays;
        var tiers = days.Distinct().ToArray();
        var result = new SubscriptionExpiryScanResult();
        var now = _clock.Now;

        List<TenantSubscription> candidates;
        // The tenant filter is disabled only for this read, so subscriptions of every tenant are
        // listed; each entry is used only for its Id and TenantId because it is loaded again
        // below.
        using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
        using (_dataFilter.Disable<IMultiTenant>())
        {
            candidates = await _subscriptionRepository.GetListAsync(
                x => x.TenantId != null && x.Status == SubscriptionStatus.Active && x.EndTime != null);
            await uow.CompleteAsync();
        }

        foreach (var summary in candidates)
        {
            // The query excluded a null TenantId, so Value is always present here.
            var tenantId = summary.TenantId!.Value;
            try
            {
                // The tenant is switched before the unit of work begins, so the repositories
                // inside act for this tenant only.
                using (_currentTenant.Change(tenantId))
                using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
                {
                    // The row is reloaded with details because it may have changed since the list
                    // was read; if it is gone, no longer Active or without an end time, the tenant
                    // is skipped with nothing written.
                    var subscription = await _subscriptionRepository.FindAsync(summary.Id, includeDetails: true);
                    if (subscription == null || subscription.Status != SubscriptionStatus.Active || subscription.EndTime == null)
                    {
                        await uow.CompleteAsync();
                        continue;
                    }

                    // Only an end time strictly earlier than now counts as lapsed; an end time
                    // equal to now goes to the reminder branch.
                    if (subscription.EndTime.Value < now)
                    {
                        await HandleExpiredAsync(subscription, fallbackEditionCode, now, result);
                    }
                    else
                    {
                        // A null remaining count becomes int.MaxValue, which matches none of the
                        // default marks. A reminder goes out only when the count is one of the
                        // marks and MarkReminded returns true; with the default marks, 3 qualifies
                        // and 5 does not.
                        var remaining = subscription.RemainingDays(now) ?? int.MaxValue;
                        if (tiers.Contains(remaining) && subscription.MarkReminded(now, remaining))
                        {
                            var model = new Dictionary<string, object?>
                            {
                                ["editionName"] = await GetEditionNameAsync(subscription.EditionId),
                                ["endTime"] = subscription.EndTime.Value.ToString("yyyy-MM-dd"),
                                ["remainingDays"] = remaining
                            };
                            model["tenantName"] = await GetTenantNameAsync(tenantId);
                            var sent = await NotifyAsync(ExpiringTemplateCode, subscription, "套餐即将到期", model);
                            // The subscription is saved after MarkReminded even when no message
                            // was sent, while Reminded counts only successful sends.
                            await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
                            if (sent)
                            {
                                result.Reminded++;
                            }
                        }
                    }

                    await uow.CompleteAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this tenant's handling: it is counted, noted with the tenant
                // id in N format, and logged, and the loop moves on to the next tenant.
                result.Failed++;
                result.Notes.Add($"{tenantId:N} 巡检失败：{ex.Message}");
                _logger.LogError(ex, "订阅巡检失败，租户 {TenantId}", tenantId);
            }
        }

        return result;
    }

    /// <summary>
    /// Moves a lapsed subscription to the edition whose Code equals fallbackEditionCode, looked up
    /// in the current tenant context, then notifies the tenant.
    /// </summary>
    private async Task HandleExpiredAsync(
        TenantSubscription subscription,
        string fallbackEditionCode,
        DateTime now,
        SubscriptionExpiryScanResult result)
    {
        var fallback = await _editionRepository.FirstOrDefaultAsync(x => x.Code == fallbackEditionCode);
        // Without a fallback edition nothing is changed or sent and the subscription stays Active,
        // so the next scan picks the same tenant up again.
        if (fallback == null)
        {
            result.Failed++;
            result.Notes.Add("兜底套餐 " + fallbackEditionCode + " 不存在，跳过降级");
            return;
        }

        var tenantId = subscription.TenantId!.Value;
        // Edition name, end time and tenant name are read before Downgrade, so the note and the
        // message describe the plan that lapsed.
        var expiredEditionName = await GetEditionNameAsync(subscription.EditionId);
        var endTime = subscription.EndTime;
        var tenantName = await GetTenantNameAsync(tenantId);

        subscription.Downgrade(
            fallback.Id,
            $"套餐 {expiredEditionName} 于 {endTime:yyyy-MM-dd} 到期未续费，系统自动降级为 {fallback.Name}",
            now);
        await _subscriptionRepository.UpdateAsync(subscription, autoSave: true);
        // Downgraded is counted once the save is done; the result of the notification below is
        // ignored.
        result.Downgraded++;

        await NotifyAsync(ExpiredTemplateCode, subscription, "套餐已到期并降级",
            new Dictionary<string, object?>
            {
                ["editionName"] = expiredEditionName,
                ["fallbackEditionName"] = fallback.Name,
                ["endTime"] = endTime?.ToString("yyyy-MM-dd") ?? "-",
                ["tenantName"] = tenantName
            });
    }

    /// <summary>
    /// Returns true only when a receiver was found and the dispatcher reported success.
    /// </summary>
    private async Task<bool> NotifyAsync(string templateCode, TenantSubscription subscription, string subject, Dictionary<string, object?> model)
    {
        // 租户的首位账号作为接收人
        var receiver = string.Empty;
        // The tenant filter is turned off and the tenant is matched explicitly. All of the
        // tenant's users are loaded, sorted by CreationTime in memory, and the earliest one is
        // taken.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var user = (await _userRepository.GetListAsync(x => x.TenantId == subscription.TenantId, includeDetails: false))
                .OrderBy(x => x.CreationTime)
                .FirstOrDefault();
            if (user != null)
            {
                // The receiver is the user's Id as a string, not an address.
                receiver = user.Id.ToString();
            }
        }

        if (string.IsNullOrWhiteSpace(receiver))
        {
            _logger.LogWarning("租户 {TenantId} 没有可通知的账号，跳过消息发送", subscription.TenantId);
            return false;
        }

        var result = await _dispatcher.SendAsync(new MessageSendRequest
        {
            TemplateCode = templateCode,
            Receiver = receiver,
            SubjectOverride = subject,
            Model = model
        });

        return result.IsSuccess;
    }

    private async Task<string> GetEditionNameAsync(Guid editionId)
    {
        var edition = await _editionRepository.FindAsync(editionId);
        // When the edition is not found, the first 8 hex digits of the Guid in N format (32
        // digits, no hyphens) are used as the name.
        return edition?.Name ?? editionId.ToString("N")[..8];
    }

    private async Task<string> GetTenantNameAsync(Guid tenantId)
    {
        var tenant = await _tenantStore.FindAsync(tenantId);
        // The same fallback applies to a tenant the store cannot find.
        return tenant?.Name ?? tenantId.ToString("N")[..8];
    }
}

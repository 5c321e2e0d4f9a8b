/*
 * Turns a tenant's purchase into a pending renewal order and, once payment is confirmed, into an
 * active subscription. CreateOrderAsync validates the plan and the month count, then fixes the
 * billing period when the order is placed. ConfirmPaymentAsync marks the order paid and writes
 * that stored period onto the tenant's newest subscription, creating a subscription if the tenant
 * has none. Both paths read subscriptions through FindSubscriptionAsync with the tenant filter
 * switched off, so they can act on any tenant whatever the ambient tenant is.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Numbering;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 计费管理：下单 -> 订单待支付 -> 平台确认收款 -> 订阅按月顺延。
/// </summary>
public class TenantBillingManager : DomainService, ITenantBillingManager
{
    private readonly IRepository<TenantEdition, Guid> _editionRepository;
    private readonly IRepository<TenantSubscription, Guid> _subscriptionRepository;
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IDataFilter _dataFilter;
    private readonly IClock _clock;
    private readonly INumberingService _numberingService;

    public TenantBillingManager(
        IRepository<TenantEdition, Guid> editionRepository,
        IRepository<TenantSubscription, Guid> subscriptionRepository,
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IGuidGenerator guidGenerator,
        IDataFilter dataFilter,
        IClock clock,
        INumberingService numberingService)
    {
        _editionRepository = editionRepository;
        _subscriptionRepository = subscriptionRepository;
        _orderRepository = orderRepository;
        _guidGenerator = guidGenerator;
        _dataFilter = dataFilter;
        _clock = clock;
        _numberingService = numberingService;
    }

    public async Task<TenantSubscription?> FindSubscriptionAsync(Guid tenantId)
    {
        // The tenant filter is off, so rows of any tenant are visible and the TenantId predicate
        // alone selects them. If a tenant has several subscriptions, the one with the latest
        // StartTime wins. Null is returned when the tenant has none.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            var list = await _subscriptionRepository.GetListAsync(x => x.TenantId == tenantId);
            return list.OrderByDescending(x => x.StartTime).FirstOrDefault();
        }
    }

    public async Task<TenantSubscriptionOrder> CreateOrderAsync(Guid tenantId, Guid editionId, int months, string? remark = null)
    {
        if (tenantId == Guid.Empty)
        {
            throw new BusinessException("RenraTia:Saas:TenantNotFound");
        }

        var edition = await _editionRepository.FindAsync(editionId);
        if (edition == null)
        {
            throw new BusinessException("RenraTia:Saas:EditionNotFound");
        }

        if (!edition.IsActive)
        {
            throw new BusinessException("RenraTia:Saas:EditionInactive")
                .WithData("edition", edition.Name);
        }

        // Orders exist only for paid plans; a MonthlyPrice of zero or less is rejected instead of
        // producing a zero-amount order.
        if (edition.MonthlyPrice <= 0)
        {
            throw new BusinessException("RenraTia:Saas:FreeEditionNoOrder")
                .WithData("edition", edition.Name);
        }

        // This range matches the Check.Range in the order constructor, so bad input surfaces here
        // as a business error rather than an argument exception.
        if (months < 1 || months > 60)
        {
            throw new BusinessException("RenraTia:Saas:InvalidOrderMonths")
                .WithData("max", 60);
        }

        var now = _clock.Now;
        var current = await FindSubscriptionAsync(tenantId);
        // A still-effective subscription with an end date is extended from that end, e.g. one
        // ending 10 March plus 3 months gives 10 March to 10 June. A permanent, cancelled or
        // lapsed subscription starts the new period now.
        var periodStart = current != null && current.IsEffective(now) && current.EndTime.HasValue
            ? current.EndTime.Value
            : now;
        var periodEnd = periodStart.AddMonths(months);

        var order = new TenantSubscriptionOrder(
            _guidGenerator.Create(),
            tenantId,
            await _numberingService.NextAsync("SubscriptionOrder", "LN", 4, NumberingPeriod.Daily),
            edition.Id,
            edition.Code,
            edition.Name,
            months,
            edition.MonthlyPrice,
            periodStart,
            periodEnd,
            remark);
        return await _orderRepository.InsertAsync(order, true);
    }

    public async Task<TenantSubscriptionOrder> ConfirmPaymentAsync(TenantSubscriptionOrder order, decimal paidAmount, string? paymentMethod, string? externalOrderNo)
    {
        // A repeat confirmation changes nothing, so the subscription is never extended twice for
        // one order.
        if (order.IsPaid) return order;

        var now = _clock.Now;
        order.MarkPaid(paidAmount, paymentMethod, externalOrderNo, now);
        await _orderRepository.UpdateAsync(order, true);

        var subscription = await FindSubscriptionAsync(order.TenantId!.Value);
        var note = $"订单 {order.OrderNo}（{order.EditionName} {order.Months} 个月）已收款";

        using (_dataFilter.Disable<IMultiTenant>())
        {
            if (subscription == null)
            {
                subscription = new TenantSubscription(_guidGenerator.Create(), order.TenantId, order.EditionId, order.PeriodStart, order.PeriodEnd, isTrial: false, remark: note);
                await _subscriptionRepository.InsertAsync(subscription, true);
            }
            else
            {
                subscription.ChangeEdition(order.EditionId);
                // The period stored on the order is applied as-is, so the dates match what was
                // quoted even if time has passed since ordering; Renew also reactivates a
                // cancelled subscription.
                subscription.Renew(order.PeriodStart, order.PeriodEnd, isTrial: false);
                subscription.Annotate(note);
                await _subscriptionRepository.UpdateAsync(subscription, true);
            }
        }

        return order;
    }
}

/*
 * Validates that a tenant may invoice a set of its subscription orders and stores the result as a
 * new invoice request. CreateRequestAsync runs its checks in a fixed order: the caller is not the
 * host, the distinct id count is between 1 and 50, every order is found (read with the tenant
 * filter off), every order belongs to the tenant and is paid, none is held by a live request
 * (checked and inserted under a per-tenant lock), and the total is positive. Only after all checks
 * pass does it build the request, with a number from GenerateRequestNoAsync, and insert it.
 * GetOccupiedOrderNosAsync supplies the set of already-held order numbers and is public for other
 * callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DistributedLocking;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 开票申请领域服务：订单合法性校验 + 生成申请。
/// </summary>
public class InvoiceManager : DomainService, IInvoiceManager
{
    private readonly IRepository<InvoiceRequest, Guid> _requestRepository;
    private readonly IRepository<TenantSubscriptionOrder, Guid> _orderRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IDataFilter _dataFilter;
    private readonly IClock _clock;
    private readonly IAbpDistributedLock _distributedLock;

    public InvoiceManager(
        IRepository<InvoiceRequest, Guid> requestRepository,
        IRepository<TenantSubscriptionOrder, Guid> orderRepository,
        IGuidGenerator guidGenerator,
        IDataFilter dataFilter,
        IClock clock,
        IAbpDistributedLock distributedLock)
    {
        _requestRepository = requestRepository;
        _orderRepository = orderRepository;
        _guidGenerator = guidGenerator;
        _dataFilter = dataFilter;
        _clock = clock;
        _distributedLock = distributedLock;
    }

    /// <inheritdoc />
    public async Task<InvoiceRequest> CreateRequestAsync(Guid tenantId, InvoiceApplyModel model)
    {
        if (tenantId == Guid.Empty)
        {
            // 宿主身份不属于任何租户，不能为租户开票
            throw new BusinessException("RenraTia:Invoice:HostCannotInvoice");
        }

        // Duplicates are removed first so that repeated ids neither count toward the limit of 50
        // nor break the found-count comparison below; for example, [A, A, B] becomes 2 ids, and 2
        // loaded orders pass.
        var orderIds = model.OrderIds.Distinct().ToList();
        if (orderIds.Count == 0)
        {
            throw new BusinessException("RenraTia:Invoice:OrderRequired");
        }
        if (orderIds.Count > 50)
        {
            // 单张发票明细条数有限，超过即需分多张申请
            throw new BusinessException("RenraTia:Invoice:TooManyOrders")
                .WithData("max", 50);
        }

        // 订单可能是宿主代为操作，需跳过多租户过滤再读
        List<TenantSubscriptionOrder> orders;
        // The using scope re-enables the filter after the read. The TenantId comparison below is
        // what confines the result to this tenant's orders.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            orders = await _orderRepository.GetListAsync(x => orderIds.Contains(x.Id));
        }

        // Because the ids are distinct, any shortfall means at least one id matched no order.
        if (orders.Count != orderIds.Count)
        {
            throw new BusinessException("RenraTia:Invoice:OrderNotFound");
        }
        if (orders.Any(x => x.TenantId != tenantId))
        {
            // 只能给自己的订单开票，严禁跨租户代开
            throw new BusinessException("RenraTia:Invoice:OrderNotOwned");
        }

        // Both conditions are needed: an order flagged as paid but with no PaidTime is still
        // rejected. Only the first such order is reported.
        var unpaid = orders.FirstOrDefault(x => !x.IsPaid || x.PaidTime is null);
        if (unpaid is not null)
        {
            throw new BusinessException("RenraTia:Invoice:OrderNotPaid")
                .WithData("orderNo", unpaid.OrderNo);
        }

        // One apply per tenant runs from here to the insert, so two concurrent applies cannot both
        // find the same orders free.
        await using var applyLock = await _distributedLock.TryAcquireAsync(
            "RenraTia_Invoice_Apply_" + tenantId, TimeSpan.FromSeconds(30));
        if (applyLock is null)
        {
            throw new BusinessException("RenraTia:Invoice:ApplyInProgress");
        }

        // Occupancy is matched by OrderNo rather than Id, and is case-insensitive through the
        // set's comparer.
        var occupied = await GetOccupiedOrderNosAsync(tenantId);
        var dup = orders.FirstOrDefault(x => occupied.Contains(x.OrderNo));
        if (dup is not null)
        {
            throw new BusinessException("RenraTia:Invoice:OrderAlreadyInvoiced")
                .WithData("orderNo", dup.OrderNo);
        }

        // The request amount is the sum of the paid amounts, so a set made only of zero-amount
        // orders is rejected.
        var amount = orders.Sum(x => x.PaidAmount);
        if (amount <= 0)
        {
            throw new BusinessException("RenraTia:Invoice:AmountRequired");
        }

        var now = _clock.Now;
        // Order numbers are passed sorted by PaidTime, so the stored list does not depend on the
        // order of the input ids.
        var request = new InvoiceRequest(
            _guidGenerator.Create(),
            tenantId,
            await GenerateRequestNoAsync(now),
            model.InvoiceType,
            model.TitleType,
            model.Title,
            model.TaxNo,
            amount,
            orders.Count,
            orders.OrderBy(x => x.PaidTime).Select(x => x.OrderNo),
            model.ReceiverEmail,
            model.ReceiverPhone,
            model.BankName,
            model.BankAccount,
            model.RegisterAddress,
            model.RegisterPhone,
            model.Remark,
            model.SourceFileId);

        // With autoSave the row is written at once, so later calls to GetOccupiedOrderNosAsync see
        // these orders as taken.
        return await _requestRepository.InsertAsync(request, autoSave: true);
    }

    /// <inheritdoc />
    public async Task<HashSet<string>> GetOccupiedOrderNosAsync(Guid tenantId)
    {
        // The tenant filter is off so the query does not depend on the ambient tenant, and the
        // explicit TenantId condition limits it to one tenant. Only Submitted, Approved and Issued
        // requests hold orders; any other status frees them.
        using (_dataFilter.Disable<IMultiTenant>())
        {
            // Rejected 的申请不占用订单，其余状态都视为信息已使用
            var items = await _requestRepository.GetListAsync(x =>
                x.TenantId == tenantId
                && (x.Status == InvoiceStatus.Submitted
                    || x.Status == InvoiceStatus.Approved
                    || x.Status == InvoiceStatus.Issued));

            // Request order lists are flattened into one set, so an order number that appears on
            // several requests is listed once.
            return items.SelectMany(x => x.GetOrderNoList()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task<string> GenerateRequestNoAsync(DateTime now)
    {
        // Makes up to five attempts, each a 14-digit timestamp plus a random suffix from 1000 to
        // 9999 (the upper bound of Next is exclusive), giving a 21-character number that is
        // checked against existing RequestNo values.
        for (var i = 0; i < 5; i++)
        {
            var candidate = $"INV{now:yyyyMMddHHmmss}{Random.Shared.Next(1000, 10000)}";
            if (!await _requestRepository.AnyAsync(x => x.RequestNo == candidate))
            {
                return candidate;
            }
        }

        // Fallback: the 17-character prefix plus the hex form of a new Guid, cut to 32 characters,
        // which leaves 15 hex digits. This value is not checked against existing numbers.
        return $"INV{now:yyyyMMddHHmmss}{Guid.NewGuid():N}"[.. 32];
    }
}

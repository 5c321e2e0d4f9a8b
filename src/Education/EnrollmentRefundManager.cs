/*
 * Prepares and carries out refunds of enrollment orders. CreateRefundAsync loads the order with
 * its items and payments and rejects orders that are not fully paid, already have an open refund,
 * or have no item tied to an enrollment. It then works out the amount and session count from the
 * refund mode and returns a numbered EnrollmentRefund that it does not save. ExecuteRefundAsync
 * takes a stored refund and moves it to approved, then revokes sessions or zeroes amount balances
 * and withdraws enrollments. It marks the refund refunded, adds its amount to the order's refund
 * total, saves both and notifies finance, and every balance change is logged through
 * InsertRefundLogAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform.Numbering;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 退款预备与执行领域服务。
/// 预备：生成退款单、计算金额/次数的合理上限并校验。
/// 执行（审批通过后）：金额类报名吞回退款额（全额退款时金额类报名作废）、次数类报名按优先级撤销赠送次数，
/// 并改写订单的退款累计、插入退款相关消费日志。
/// </summary>
public class EnrollmentRefundManager : DomainService
{
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ICurrentTenant _currentTenant;
    private readonly INumberingService _numberingService;
    private readonly IRepository<EnrollmentOrder, Guid> _orderRepository;
    private readonly IRepository<EnrollmentRefund, Guid> _refundRepository;
    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<ConsumptionLog, Guid> _logRepository;
    private readonly EnrollmentFinanceNotifier _notifier;

    public EnrollmentRefundManager(
        IGuidGenerator guidGenerator,
        IClock clock,
        ICurrentTenant currentTenant,
        INumberingService numberingService,
        IRepository<EnrollmentOrder, Guid> orderRepository,
        IRepository<EnrollmentRefund, Guid> refundRepository,
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<ConsumptionLog, Guid> logRepository,
        EnrollmentFinanceNotifier notifier)
    {
        _guidGenerator = guidGenerator;
        _clock = clock;
        _currentTenant = currentTenant;
        _numberingService = numberingService;
        _orderRepository = orderRepository;
        _refundRepository = refundRepository;
        _enrollmentRepository = enrollmentRepository;
        _logRepository = logRepository;
        _notifier = notifier;
    }

    /// <summary>按退款方式预备退款单：金额全版 = 已付 - 已退，次数版 = 剩余次数 × 订单项单价。</summary>
    public async Task<EnrollmentRefund> CreateRefundAsync(
        Guid? tenantId,
        Guid orderId,
        EnrollmentRefundMode mode,
        decimal? amount,
        int? sessions,
        string reason,
        Guid? operatorId,
        string operatorName,
        CancellationToken cancellationToken = default)
    {
        // The reason is checked before any lookup, so a blank reason fails without touching the
        // database.
        Check.NotNullOrWhiteSpace(reason, nameof(reason));
        var order = await GetOrderWithDetailsAsync(orderId, cancellationToken);
        if (!order.IsFullyPaid)
        {
            throw new BusinessException("RenraTia:Education:OrderNotRefundable")
                .WithData("orderNo", order.OrderNo).WithData("status", order.Status.ToString());
        }

        // Pending and approved refunds both count as open, so a new request cannot be prepared
        // while another is waiting or being executed.
        var hasOpenRefund = await _refundRepository.AnyAsync(
            r => r.OrderId == orderId && (r.Status == EnrollmentRefundStatus.Pending || r.Status == EnrollmentRefundStatus.Approved),
            cancellationToken);
        if (hasOpenRefund)
        {
            throw new BusinessException("RenraTia:Education:RefundDuplicateOpen").WithData("orderNo", order.OrderNo);
        }

        // 参与本次退款计算的报名（有订单项映射者）。
        var mappedItems = order.Items.Where(x => x.EnrollmentId.HasValue).ToList();
        // Items without an enrollment are ignored, and an order with none mapped gets the same
        // error code as an unpaid order.
        if (mappedItems.Count == 0)
        {
            throw new BusinessException("RenraTia:Education:OrderNotRefundable").WithData("orderNo", order.OrderNo);
        }

        // 计算本次退款的金额与次数口径（前端的金额为估算预填，提交时服务端以此为准，避免并发下不一致）。
        decimal computedAmount;
        int computedSessions;
        // Worked example: paid 1000.00 and refunded 300.00 leaves 700.00, which caps every mode
        // below.
        var paidRemaining = decimal.Round(order.PaidAmount - order.RefundedAmount, 2, MidpointRounding.AwayFromZero);
        // An order that is already fully refunded is rejected here, and the error reports a zero
        // amount.
        if (paidRemaining <= decimal.Zero)
        {
            throw new BusinessException("RenraTia:Education:RefundExceedsPaid")
                .WithData("paid", order.PaidAmount).WithData("refunded", order.RefundedAmount).WithData("amount", decimal.Zero);
        }

        switch (mode)
        {
            case EnrollmentRefundMode.Amount:
            {
                // Amount mode ignores the amount and sessions arguments and refunds the whole
                // remaining payment. Its session count sums remaining sessions of per-session and
                // per-course enrollments, with negatives clamped, so remaining counts of 5 and -1
                // give 5.
                computedAmount = paidRemaining;
                var orderEnrollments = await _enrollmentRepository.GetListAsync(e => e.OrderId == orderId, cancellationToken: cancellationToken);
                computedSessions = orderEnrollments
                    .Where(e => e.BillingType is CourseBillingType.PerSession or CourseBillingType.PerCourse)
                    .Sum(e => Math.Max(0, e.RemainingSessions));
                break;
            }
            case EnrollmentRefundMode.Sessions:
            {
                // With no positive session count, Sessions mode falls back to the caller's amount
                // rounded to cents and revokes no sessions.
                if (!sessions.HasValue || sessions.Value <= 0)
                {
                    // 未指定次数时按填写的金额退款。
                    if (!amount.HasValue || amount.Value <= decimal.Zero)
                    {
                        throw new BusinessException("RenraTia:Education:InvalidRefundAmount").WithData("amount", amount?.ToString() ?? "null");
                    }
                    computedAmount = decimal.Round(amount.Value, 2, MidpointRounding.AwayFromZero);
                    computedSessions = 0;
                    break;
                }
                // Each enrollment may appear on only one item, because ToDictionary throws on a
                // duplicate key.
                var itemByEnrollment = mappedItems.ToDictionary(x => x.EnrollmentId!.Value);
                var orderEnrollments = await _enrollmentRepository.GetListAsync(e => e.OrderId == orderId, cancellationToken: cancellationToken);
                var coursePool = orderEnrollments
                    .Where(e => e.BillingType is CourseBillingType.PerSession or CourseBillingType.PerCourse)
                    .Sum(e => Math.Max(0, e.RemainingSessions));
                // The requested count may not exceed the pool summed over all the order's course
                // enrollments.
                if (sessions.Value > coursePool)
                {
                    throw new BusinessException("RenraTia:Education:RefundSessionsExceedRemaining").WithData("remaining", coursePool).WithData("sessions", sessions.Value);
                }
                // The requested sessions are priced as they are revoked, fullest enrollment first,
                // each at its item's unit price. Example: remaining 6 and 2 at 50 and 80 with 7
                // requested gives 6×50 + 1×80 = 380.00.
                var unpriced = sessions.Value;
                computedAmount = decimal.Round(orderEnrollments.Where(e => itemByEnrollment.ContainsKey(e.Id))
                    .OrderByDescending(e => e.RemainingSessions)
                    .Sum(e =>
                    {
                        var taken = Math.Min(unpriced, Math.Max(0, e.RemainingSessions));
                        unpriced -= taken;
                        return taken * itemByEnrollment[e.Id].UnitPrice;
                    }), 2, MidpointRounding.AwayFromZero);
                computedSessions = sessions.Value;
                break;
            }
            default:
                throw new BusinessException("RenraTia:Education:InvalidRefundMode").WithData("mode", mode.ToString());
        }

        // This bound applies to every mode, so a typed fallback amount above the remaining payment
        // is rejected too.
        if (computedAmount <= decimal.Zero || computedAmount > paidRemaining)
        {
            throw new BusinessException("RenraTia:Education:RefundExceedsPaid")
                .WithData("paid", order.PaidAmount).WithData("refunded", order.RefundedAmount).WithData("amount", computedAmount);
        }

        string refundNo;
        // The number is drawn with the current tenant cleared, so the sequence is not scoped to
        // the caller's tenant.
        using (_currentTenant.Change(null))
        {
            refundNo = await _numberingService.NextAsync("EnrollmentRefund", "ER", 5, NumberingPeriod.Month);
        }

        // The refund carries the tenantId argument rather than the ambient tenant, and the caller
        // must insert it.
        return new EnrollmentRefund(
            _guidGenerator.Create(),
            tenantId,
            refundNo,
            orderId,
            computedAmount,
            computedSessions,
            reason,
            operatorId,
            operatorName,
            null);
    }

    /// <summary>退款审批通过后执行：标记已退款、写消费日志、更新报名金额/次数、改写订单退款累计。</summary>
    public async Task<bool> ExecuteRefundAsync(Guid refundId, string? ticketNo, CancellationToken cancellationToken = default)
    {
        // GetAsync throws when the refund does not exist.
        var refund = await _refundRepository.GetAsync(refundId, cancellationToken: cancellationToken);
        var order = await GetOrderWithDetailsAsync(refund.OrderId, cancellationToken);

        // 先原子地迁移退款单状态，防止并发重复执行导致金额被双倍扣减。
        if (!refund.MarkApproved(ticketNo, _clock.Now))
        {
            return false; // 状态不允许（已执行过），幂等跳过
        }

        // Completed and withdrawn enrollments are left out of both revocation and withdrawal.
        var enrollments = await _enrollmentRepository.GetListAsync(e => e.OrderId == refund.OrderId, cancellationToken: cancellationToken);
        var active = enrollments
            .Where(e => e.Status is not (EnrollmentStatus.Completed or EnrollmentStatus.Withdrawn))
            .ToList();

        // 1) 执行退款口径：有待撤销次数时撤销次数类赠送，否则退款额吞回金额类余额。
        if (refund.SessionsToRevoke > 0)
        {
            // In Amount mode the stored session count is nonzero whenever course enrollments have
            // sessions left, so such a refund revokes sessions and skips the balance branch.
            await RevokeSessionsAsync(refund, order, active, cancellationToken);
        }
        else if (refund.Amount > 0m)
        {
            // 仅当订单剩余的全是金额类课程且退款额覆盖其剩余余额时把余额归零（否则一退再退会把队友余额也吃掉）。
            var allAmount = order.Items.All(x => x.BillingType == CourseBillingType.Amount)
                && order.PaidAmount - order.RefundedAmount <= refund.Amount;
            // Example: paid 1000, refunded 0, refunding 1000 on an all-amount order zeroes every
            // active amount balance. A log row is written even when a balance is already zero,
            // with a zero delta.
            if (allAmount)
            {
                foreach (var enrollment in active.Where(e => e.BillingType == CourseBillingType.Amount))
                {
                    var clearedAmount = Math.Max(0m, enrollment.RemainingAmount);
                    if (clearedAmount > 0m)
                    {
                        enrollment.AdjustAmount(-clearedAmount);
                    }
                    await InsertRefundLogAsync(refund, enrollment, 0, -clearedAmount, cancellationToken);
                }
            }
        }

        // 2) 退学状态迁移：全额退款时退全部在读报名；次数类课程剩余次数已耗尽的报名也视为退学。
        var isFullCashRefund = order.RefundedAmount + refund.Amount >= order.PaidAmount;
        // The full-refund test above uses the order's total before ApplyRefunded, adding this
        // refund once. Example: paid 1000, refunded 600, refund 400 counts as full. Session counts
        // are read after revocation, so an enrollment emptied above is withdrawn here.
        foreach (var enrollment in active)
        {
            var nowEmptyCourse = enrollment.BillingType is CourseBillingType.PerSession or CourseBillingType.PerCourse
                && enrollment.RemainingSessions <= 0;
            if (isFullCashRefund || nowEmptyCourse)
            {
                enrollment.Withdraw();
                await _enrollmentRepository.UpdateAsync(enrollment, autoSave: true, cancellationToken: cancellationToken);
            }
        }

        // 3) 退款完成。
        refund.MarkRefunded(null, _clock.Now);
        // Withdrawal is decided before the order total changes; applying the refund earlier would
        // count it twice in the test above.
        order.ApplyRefunded(refund.Amount);
        await _refundRepository.UpdateAsync(refund, autoSave: true, cancellationToken: cancellationToken);
        await _orderRepository.UpdateAsync(order, autoSave: true, cancellationToken: cancellationToken);

        // Finance is notified only after both the refund and the order have been saved.
        await _notifier.NotifyRefundAsync(order, refund);
        return true;
    }

    private async Task RevokeSessionsAsync(
        EnrollmentRefund refund,
        EnrollmentOrder order,
        List<ClassEnrollment> enrollments,
        CancellationToken cancellationToken)
    {
        var remaining = refund.SessionsToRevoke;
        // Sessions are taken from the fullest enrollment first. Example: revoking 5 from
        // enrollments holding 4 and 3 takes 4 and then 1. Any amount larger than the pool is left
        // unrevoked without an error.
        foreach (var enrollment in enrollments.Where(e => e.BillingType is CourseBillingType.PerSession or CourseBillingType.PerCourse).OrderByDescending(e => e.RemainingSessions))
        {
            if (remaining <= 0) break;
            var revoke = Math.Min(remaining, Math.Max(0, enrollment.RemainingSessions));
            if (revoke <= 0) continue;
            enrollment.AdjustSessions(-revoke);
            remaining -= revoke;
            await _enrollmentRepository.UpdateAsync(enrollment, autoSave: true, cancellationToken: cancellationToken);
            await InsertRefundLogAsync(refund, enrollment, -revoke, 0m, cancellationToken);
        }
    }

    /// <summary>
    /// Items and payments are loaded eagerly because the calculations and the full-refund checks
    /// read them. A missing order raises OrderNotFound with its id.
    /// </summary>
    private async Task<EnrollmentOrder> GetOrderWithDetailsAsync(Guid orderId, CancellationToken cancellationToken)
    {
        var queryable = await _orderRepository.WithDetailsAsync(x => x.Items, x => x.Payments);
        return (await AsyncExecuter.ToListAsync(queryable.Where(x => x.Id == orderId))).FirstOrDefault()
               ?? throw new BusinessException("RenraTia:Education:OrderNotFound").WithData("orderId", orderId);
    }

    private async Task InsertRefundLogAsync(
        EnrollmentRefund refund,
        ClassEnrollment enrollment,
        int sessionsDelta,
        decimal amountDelta,
        CancellationToken cancellationToken)
    {
        // Each row records the deltas and the enrollment's balances after the change, clamped at
        // zero, labelled with the refund number.
        await _logRepository.InsertAsync(new ConsumptionLog(
            _guidGenerator.Create(),
            refund.TenantId,
            enrollment.Id,
            enrollment.StudentId,
            enrollment.StudentName,
            enrollment.ClassId,
            enrollment.ClassName,
            null,
            null,
            ConsumptionLogType.Refund,
            sessionsDelta,
            amountDelta,
            Math.Max(0, enrollment.RemainingSessions),
            Math.Max(0m, enrollment.RemainingAmount),
            $"退款单 {refund.RefundNo}"), autoSave: true, cancellationToken: cancellationToken);
    }
}

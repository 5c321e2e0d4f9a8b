/*
 * Models one sign-up order that buys up to ten classes and tracks money through payment and
 * refund. Items are added only while the order is still PendingPayment, and each addition rebuilds
 * ListAmount and PayableAmount from the items' frozen amounts. AddPayment then adds to PaidAmount
 * until it reaches PayableAmount and reports the moment the order becomes Paid. ApplyRefunded adds
 * to RefundedAmount against PaidAmount in the same way. Each EnrollmentOrderItem fixes its own
 * Amount when it is built, and records at most one enrollment id once the domain service has
 * created that enrollment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;

namespace RenraTia.Education;

/// <summary>
/// 报名订单（一次报名购买 1..n 个班级）。
/// 金额口径：订单 = Σ 明细折前金额；折扣后的应收 = PayableAmount；
/// 支付完成达到应收后，每条明细对应一条 ClassEnrollment。
/// </summary>
public class EnrollmentOrder : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string OrderNo { get; private set; } = default!;

    /// <summary>下单学员（统一学员）。</summary>
    public Guid StudentId { get; private set; }
    /// <summary>冗余学员姓名，便于打印小票/凭据。</summary>
    public string StudentName { get; private set; } = default!;

    /// <summary>家长下单时的家长统一用户 Id。</summary>
    public Guid? GuardianUserId { get; private set; }

    /// <summary>折前总金额（明细金额之和）。</summary>
    public decimal ListAmount { get; private set; }
    /// <summary>订单级折扣金额。</summary>
    public decimal DiscountAmount { get; private set; }
    /// <summary>应收 = ListAmount - DiscountAmount。</summary>
    public decimal PayableAmount { get; private set; }
    /// <summary>已实收（各笔 EnrollmentPayment 合计）。</summary>
    public decimal PaidAmount { get; private set; }
    /// <summary>已退款合计。</summary>
    public decimal RefundedAmount { get; private set; }

    /// <summary>
    /// Starts at PendingPayment; AddPayment moves it to PartiallyPaid or Paid, Cancel to Cancelled,
    /// and ApplyRefunded to PartiallyRefunded or Refunded.
    /// </summary>
    public EnrollmentOrderStatus Status { get; private set; }
    public EnrollmentOrderSource Source { get; private set; }
    /// <summary>最近一次支付的方式（订单级展示；多笔支付看 Payments）。</summary>
    public EnrollmentPayMethod? PayMethod { get; private set; }

    public DateTime ExpireTime { get; private set; }
    /// <summary>
    /// Set only when a payment brings PaidAmount up to PayableAmount, and takes that payment's
    /// paidTime rather than the clock.
    /// </summary>
    public DateTime? PaidTime { get; private set; }
    public DateTime? CancelTime { get; private set; }
    public string? CancelReason { get; private set; }
    public string? Remark { get; private set; }

    /// <summary>报名有效期（生成报名时沿用）。</summary>
    public DateTime? ValidTo { get; private set; }

    /// <summary>迁移期回填的历史订单（无支付/支付截止概念）。</summary>
    public bool IsLegacy { get; private set; }

    /// <summary>
    /// Each item carries its own frozen Amount; Recalculate sums these into ListAmount.
    /// </summary>
    public List<EnrollmentOrderItem> Items { get; private set; } = new();
    /// <summary>
    /// Appended only by AddPayment; PaidAmount is kept as a running total and is not recomputed
    /// from this list.
    /// </summary>
    public List<EnrollmentPayment> Payments { get; private set; } = new();

    /// <summary>
    /// Parameterless constructor used when the entity is rehydrated from storage; domain code goes
    /// through the public constructor.
    /// </summary>
    private EnrollmentOrder()
    {
    }

    public EnrollmentOrder(
        Guid id,
        Guid? tenantId,
        string orderNo,
        Guid studentId,
        string studentName,
        Guid? guardianUserId,
        decimal discountAmount,
        EnrollmentOrderSource source,
        DateTime expireTime,
        DateTime? validTo,
        string? remark) : base(id)
    {
        TenantId = tenantId;
        OrderNo = Check.NotNullOrWhiteSpace(orderNo, nameof(orderNo), 32);
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), 128);
        GuardianUserId = guardianUserId;
        // Rounded half away from zero, so 12.345 becomes 12.35; ListAmount and PayableAmount stay
        // zero until the first AddItem calls Recalculate.
        DiscountAmount = decimal.Round(discountAmount, 2, MidpointRounding.AwayFromZero);
        Source = source;
        ExpireTime = expireTime;
        ValidTo = validTo;
        Remark = Normalize(remark, 256);
        Status = EnrollmentOrderStatus.PendingPayment;
    }

    /// <summary>加入一条报名明细并重算金额（订单须仍是待支付）。</summary>
    public void AddItem([NotNull] EnrollmentOrderItem item)
    {
        // After the first payment the status is PartiallyPaid or Paid, so the item list and the
        // amount due can no longer change once money has been taken.
        if (Status != EnrollmentOrderStatus.PendingPayment)
        {
            throw new BusinessException("RenraTia:Education:OrderNotEditable")
                .WithData("status", Status.ToString());
        }

        // The tenth item is accepted and the eleventh throws; CreateOrderAsync applies the same
        // limit before it builds anything.
        if (Items.Count >= 10)
        {
            throw new BusinessException("RenraTia:Education:OrderItemsOverflow")
                .WithData("maxItems", 10);
        }

        Items.Add(item);
        // Must run after every change to Items so that PayableAmount matches what AddPayment will
        // check against.
        Recalculate();
    }

    /// <summary>按明细与折扣重算金额；任何字段变更后调用。</summary>
    private void Recalculate()
    {
        // Items of 1600.00 and 299.50 with a discount of 100.00 give ListAmount 1899.50 and
        // PayableAmount 1799.50.
        ListAmount = decimal.Round(Items.Sum(x => x.Amount), 2, MidpointRounding.AwayFromZero);
        PayableAmount = decimal.Round(
            ListAmount - DiscountAmount,
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>已实收覆盖应收。</summary>
    public bool IsFullyPaid => Status is EnrollmentOrderStatus.Paid
        or EnrollmentOrderStatus.Completed or EnrollmentOrderStatus.PartiallyRefunded;

    /// <summary>订单是否还能收款（待支付或部分支付）。</summary>
    public bool IsPayable => Status is EnrollmentOrderStatus.PendingPayment
        or EnrollmentOrderStatus.PartiallyPaid;

    /// <summary>
    /// 登记一笔支付（现金/转账/扫码核销）。累计达到应收即转为已支付并返回 true，
    /// 由领域服务据此为各明细报名。
    /// </summary>
    public bool AddPayment(
        Guid paymentId,
        decimal amount,
        EnrollmentPayMethod method,
        string externalTransactionId,
        Guid? operatorId,
        string operatorName,
        DateTime paidTime,
        string? remark)
    {
        // Only PendingPayment and PartiallyPaid accept money, so a Paid, Cancelled or refunded
        // order rejects further payments.
        if (!IsPayable)
        {
            throw new BusinessException("RenraTia:Education:OrderNotPayable")
                .WithData("orderNo", OrderNo)
                .WithData("status", Status.ToString());
        }

        if (amount <= 0)
        {
            throw new BusinessException("RenraTia:Education:InvalidPaymentAmount")
                .WithData("amount", amount);
        }

        // The payment is rounded before the overpayment check, so 99.995 is tested and recorded as
        // 100.00.
        var normalizedAmount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        var payable = decimal.Round(PayableAmount, 2, MidpointRounding.AwayFromZero);
        // Overpayment is refused: with 300.00 due and 100.00 already paid, 200.00 is accepted but
        // 250.01 throws.
        if (PaidAmount + normalizedAmount > payable)
        {
            throw new BusinessException("RenraTia:Education:PaymentExceedsPayable")
                .WithData("payable", payable)
                .WithData("paid", PaidAmount)
                .WithData("amount", normalizedAmount);
        }

        Payments.Add(new EnrollmentPayment(
            paymentId,
            TenantId,
            Id,
            normalizedAmount,
            method,
            externalTransactionId,
            operatorId,
            operatorName,
            paidTime,
            remark));
        PaidAmount = decimal.Round(PaidAmount + normalizedAmount, 2, MidpointRounding.AwayFromZero);
        PayMethod = method;
        // Equality is enough, so the payment that lands exactly on the amount due is the one that
        // returns true.
        var becamePaid = PaidAmount >= payable;
        Status = becamePaid ? EnrollmentOrderStatus.Paid : EnrollmentOrderStatus.PartiallyPaid;
        if (becamePaid)
        {
            // PaidTime comes only from the completing payment; partial payments leave it null.
            PaidTime = paidTime;
        }

        return becamePaid;
    }

    public void Cancel(string reason, DateTime cancelTime)
    {
        // Only an unpaid order can be cancelled; a PartiallyPaid order with money on it is
        // rejected here.
        if (Status != EnrollmentOrderStatus.PendingPayment)
        {
            throw new BusinessException("RenraTia:Education:OrderNotCancellable")
                .WithData("orderNo", OrderNo)
                .WithData("status", Status.ToString());
        }

        Status = EnrollmentOrderStatus.Cancelled;
        CancelTime = cancelTime;
        CancelReason = Normalize(reason, 256);
    }

    /// <summary>应用一笔退款：累计退款达到已实收后转为已退款。</summary>
    public void ApplyRefunded(decimal amount)
    {
        var normalized = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        // The refund must be positive after rounding and must keep the total refunded within
        // PaidAmount: with 300.00 paid and 100.00 refunded, 200.00 is allowed and 200.01 throws.
        if (normalized <= 0 || RefundedAmount + normalized > PaidAmount)
        {
            throw new BusinessException("RenraTia:Education:RefundExceedsPaid")
                .WithData("paid", PaidAmount)
                .WithData("refunded", RefundedAmount)
                .WithData("amount", normalized);
        }

        RefundedAmount = decimal.Round(RefundedAmount + normalized, 2, MidpointRounding.AwayFromZero);
        // In that case 200.00 brings the total to 300.00 and gives Refunded, while 50.00 gives
        // PartiallyRefunded; a partly paid order stays PartiallyPaid, still owing the rest.
        Status = RefundedAmount >= PaidAmount
            ? EnrollmentOrderStatus.Refunded
            : Status == EnrollmentOrderStatus.PartiallyPaid ? Status : EnrollmentOrderStatus.PartiallyRefunded;
    }

    /// <summary>标记某明细已生成 ClassEnrollment（报名创建后回填）。</summary>
    public void MarkItemEnrolled(Guid itemId, Guid enrollmentId)
    {
        // Looks only among this order's own items; an id from another order throws
        // OrderItemNotFound.
        var item = Items.FirstOrDefault(x => x.Id == itemId)
            ?? throw new BusinessException("RenraTia:Education:OrderItemNotFound")
                .WithData("itemId", itemId);
        item.MarkEnrolled(enrollmentId);
    }

    private static string? Normalize(string? value, int maxLength)
    {
        // Null, empty and whitespace-only input all become null rather than an empty string.
        if (value.IsNullOrWhiteSpace())
        {
            return null;
        }

        // Trims first and then cuts to maxLength, so a 300-character reason keeps its first 256
        // characters after trimming.
        return value!.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
    }
}

/// <summary>
/// 报名订单明细：一个班级一行。班级名称/类型/课程/计价/单价按下单时快照冻结，
/// 后续改班不影响已下单金额。
/// </summary>
public class EnrollmentOrderItem : Entity<Guid>
{
    public Guid OrderId { get; private set; }
    public Guid ClassId { get; private set; }
    public string ClassName { get; private set; } = default!;
    public Guid CourseId { get; private set; }
    public string CourseName { get; private set; } = default!;
    public CourseBillingType BillingType { get; private set; }
    /// <summary>计次课时；月卡/单次为 0。</summary>
    public int Sessions { get; private set; }
    /// <summary>课程单价快照。</summary>
    public decimal UnitPrice { get; private set; }
    /// <summary>本行应收：计次 = Sessions × UnitPrice；其他 = UnitPrice。</summary>
    public decimal Amount { get; private set; }
    /// <summary>支付完成后生成的报名/订阅 Id。</summary>
    public Guid? EnrollmentId { get; private set; }

    private EnrollmentOrderItem()
    {
    }

    public EnrollmentOrderItem(
        Guid id,
        Guid orderId,
        Guid classId,
        string className,
        Guid courseId,
        string courseName,
        CourseBillingType billingType,
        int sessions,
        decimal unitPrice) : base(id)
    {
        OrderId = orderId;
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), 128);
        CourseId = courseId;
        CourseName = Check.NotNullOrWhiteSpace(courseName, nameof(courseName), 128);
        BillingType = billingType;
        // Session-based billing charges per session; every other billing type, including Trial,
        // takes the price as the whole line amount.
        if (billingType is CourseBillingType.SessionPackage or CourseBillingType.MonthlyWithSessions)
        {
            Sessions = Check.Range(sessions, nameof(sessions), 1, 9999);
            UnitPrice = Check.Range(unitPrice, nameof(unitPrice), 0m, decimal.MaxValue);
            // UnitPrice is stored unrounded in this branch and only the product is rounded: 12
            // sessions at 150.50 give 1806.00.
            Amount = decimal.Round(sessions * unitPrice, 2, MidpointRounding.AwayFromZero);
        }
        else
        {
            Sessions = 0;
            // Sessions is forced to 0, so a sessions value passed in for a non-session course is
            // ignored.
            UnitPrice = decimal.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
            Amount = decimal.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
        }

        // The range checks above allow a zero unit price, but a line worth nothing is still
        // rejected here.
        if (Amount <= 0)
        {
            throw new BusinessException("RenraTia:Education:OrderItemAmountInvalid")
                .WithData("className", className);
        }
    }

    /// <summary>
    /// Reached through EnrollmentOrder.MarkItemEnrolled, so callers work through the aggregate
    /// root.
    /// </summary>
    internal void MarkEnrolled(Guid enrollmentId)
    {
        if (EnrollmentId.HasValue)
        {
            // 防重复：支付确认幂等场景下二次调用时保留原值。
            return;
        }

        EnrollmentId = enrollmentId;
    }
}

/// <summary>
/// 报名订单明细草稿（应用服务构造后传入 CreateOrderAsync）。
/// 计次课程 Sessions 必填；月卡/单次课程传 Amount 覆盖单价（null 沿用课程单价）。
/// </summary>
public record EnrollmentOrderItemDraft(Guid ClassId, int? Sessions, decimal? Amount);

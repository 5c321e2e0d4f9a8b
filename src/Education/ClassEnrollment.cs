/*
 * Holds one student's enrolment in one class, together with the balance bought for it. The billing
 * type is fixed at creation and decides whether that balance is a session count or a stored-value
 * amount. The constructor seeds the remaining balance from the purchase, and Consume,
 * AdjustSessions, AdjustAmount and ClearForExpiry move it afterwards. These methods change only
 * this object, so the caller must write the matching consumption log. Status starts Active and
 * moves through Suspend, Resume, Withdraw and Complete; Exited and Completed block any further
 * consumption or transition.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 班级报名：学员 × 班级 × 课程的计费履约实例。
/// </summary>
public class ClassEnrollment : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>学员档案 ID（学籍模块），后续教务跨模块引用。</summary>
    public Guid StudentId { get; private set; }

    public string StudentName { get; private set; } = null!;

    public Guid ClassId { get; private set; }

    public string ClassName { get; private set; } = null!;

    /// <summary>计费方式（冗余自课程，报名时锁定）。</summary>
    public CourseBillingType BillingType { get; private set; }

    /// <summary>计课次：报名购买的课次包总量。</summary>
    public int PurchasedSessions { get; private set; }

    /// <summary>计课次：剩余课次。</summary>
    public int RemainingSessions { get; private set; }

    /// <summary>储值：购买金额。</summary>
    public decimal PurchasedAmount { get; private set; }

    /// <summary>储值：剩余金额。</summary>
    public decimal RemainingAmount { get; private set; }

    /// <summary>课次有效期起始（默认报名日）。</summary>
    public DateTime ValidFrom { get; private set; }

    /// <summary>课次有效期截止；超期单据可标记过期。</summary>
    public DateTime? ValidTo { get; private set; }

    public EnrollmentStatus Status { get; private set; }

    /// <summary>关联销售单号（下单时填，便于核对订单与履约）。</summary>
    public string? OrderNo { get; private set; }

    /// <summary>收费订单 ID（独立下单产生，订单读模型直连跳转用）。</summary>
    public Guid? OrderId { get; internal set; }

    /// <summary>退场时间（退班/转班时记录）。</summary>
    public DateTime? ExitTime { get; private set; }

    public string? Remark { get; private set; }

    private ClassEnrollment()
    {
    }

    public ClassEnrollment(
        Guid id,
        Guid? tenantId,
        Guid studentId,
        string studentName,
        Guid classId,
        string className,
        CourseBillingType billingType,
        int purchasedSessions,
        decimal purchasedAmount,
        DateTime validFrom,
        DateTime? validTo,
        string? orderNo,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), maxLength: 64);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), maxLength: 128);
        BillingType = billingType;

        // Only the balance that matches the billing type is set, and the other purchase argument
        // is ignored. For ClassByHours neither branch runs, so both balances stay 0.
        if (billingType == CourseBillingType.ClassByCount || billingType == CourseBillingType.OneOnOneByCount)
        {
            // A session package must hold 1 to 9999 sessions, and RemainingSessions starts equal
            // to the purchase.
            PurchasedSessions = Check.Range(purchasedSessions, nameof(purchasedSessions), 1, 9999);
            RemainingSessions = PurchasedSessions;
        }
        else if (billingType == CourseBillingType.StoredValue)
        {
            // Stored value needs at least 0.01 and has no upper bound.
            PurchasedAmount = Check.Range(purchasedAmount, nameof(purchasedAmount), 0.01M);
            RemainingAmount = PurchasedAmount;
        }

        ValidFrom = validFrom;
        ValidTo = validTo;
        // Optional text is trimmed, blank text becomes null, and longer input is cut; for example,
        // a 70-character order number keeps its first 64 characters.
        OrderNo = Normalize(orderNo, 64);
        Remark = Normalize(remark, 256);
        Status = EnrollmentStatus.Active;
    }

    /// <summary>
    /// 按课消类型消课（计课次或储值）；课时类型不由此扣减，由考勤折算后调用对应方法。
    /// 课次/金额可到负数，余额只提示不强拦（业务规则2：超消后缴费也可上课，提示课管/财务）。
    /// </summary>
    public void Consume(int sessions, decimal amount)
    {
        // Only Exited and Completed are rejected here; Suspended and Withdrawn enrolments still
        // pass this check.
        if (Status is EnrollmentStatus.Exited or EnrollmentStatus.Completed)
        {
            throw new BusinessException(EducationDomainErrorCodes.EnrollmentAlreadyExited)
                .WithData("status", Status.ToString());
        }

        // The billing type selects which argument is used. For ClassByHours neither branch runs
        // and the call changes nothing.
        if (BillingType is CourseBillingType.ClassByCount or CourseBillingType.OneOnOneByCount)
        {
            if (sessions <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(sessions), "按课次类型课消课次必须大于 0");
            }

            // There is no floor: 1 remaining minus 2 gives -1, which the overdraw rule permits.
            RemainingSessions -= sessions;
        }
        else if (BillingType == CourseBillingType.StoredValue)
        {
            if (amount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "储值类型课消金额必须大于 0");
            }

            // The amount is rounded to 2 places away from zero before it is subtracted, so 12.345
            // takes 12.35 off the balance.
            RemainingAmount -= decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>待审批手动调课/退课成功后批量调整课次（+补，-退）。</summary>
    public void AdjustSessions(int delta)
    {
        if (BillingType is not CourseBillingType.ClassByCount and not CourseBillingType.OneOnOneByCount)
        {
            throw new BusinessException(EducationDomainErrorCodes.AdjustOnlyForSessionBilling)
                .WithData("billingType", BillingType.ToString());
        }

        // The delta is added in either sign with no floor and no status check, so the balance can
        // go negative.
        RemainingSessions += delta;
    }

    /// <summary>待审批储值调整成功后调整金额（+补，-退，金额已在下单时算好）。</summary>
    public void AdjustAmount(decimal delta)
    {
        if (BillingType != CourseBillingType.StoredValue)
        {
            throw new BusinessException(EducationDomainErrorCodes.AdjustOnlyForStoredValue)
                .WithData("billingType", BillingType.ToString());
        }

        // This uses the same 2-place rounding as Consume, so a delta of -0.005 becomes -0.01.
        RemainingAmount += decimal.Round(delta, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>过期清零：返回 (清零前剩余课次, 清零前剩余金额)，由调用方写消课记录。</summary>
    public (int Sessions, decimal Amount) ClearForExpiry()
    {
        // Both balances are captured before zeroing and returned whatever the billing type; 5
        // sessions and 0 amount yield (5, 0). Nothing here checks Status or ValidTo.
        var expiredSessions = RemainingSessions;
        var expiredAmount = RemainingAmount;
        RemainingSessions = 0;
        RemainingAmount = 0;
        return (expiredSessions, expiredAmount);
    }

    public void Suspend()
    {
        EnsureTransitionAllowed(EnrollmentStatus.Suspended);
        Status = EnrollmentStatus.Suspended;
    }

    public void Resume()
    {
        if (Status != EnrollmentStatus.Suspended)
        {
            throw new BusinessException(EducationDomainErrorCodes.EnrollmentNotSuspended);
        }

        Status = EnrollmentStatus.Active;
    }

    public void Withdraw()
    {
        EnsureTransitionAllowed(EnrollmentStatus.Withdrawn);
        Status = EnrollmentStatus.Withdrawn;
        // ExitTime is taken from local server time.
        ExitTime = DateTime.Now;
    }

    public void Complete()
    {
        EnsureTransitionAllowed(EnrollmentStatus.Completed);
        Status = EnrollmentStatus.Completed;
        ExitTime = DateTime.Now;
    }

    /// <summary>
    /// Every transition runs this same check, so any target is allowed unless the current status is
    /// Exited or Completed; the target argument does not affect the outcome.
    /// </summary>
    private void EnsureTransitionAllowed(EnrollmentStatus target)
    {
        if (Status is EnrollmentStatus.Exited or EnrollmentStatus.Completed)
        {
            throw new BusinessException(EducationDomainErrorCodes.EnrollmentAlreadyExited)
                .WithData("status", Status.ToString());
        }
    }

    /// <summary>
    /// Null or whitespace gives null; otherwise the result is the trimmed text, cut to maxLength
    /// characters.
    /// </summary>
    private static string? Normalize(string? value, int maxLength) => value.IsNullOrWhiteSpace()
        ? null
        : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
}

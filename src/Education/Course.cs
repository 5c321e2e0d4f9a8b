/*
 * Stores a course's billing terms: billing type, unit price, session count, minutes per unit and
 * validity period. The constructor and Update apply the same normalisation, so an edited course
 * follows the same rules as a new one. Only CourseNo and TenantId stay fixed after creation, and
 * new courses start enabled.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 课程（计费口径）：班级报名时各自冗余计费方式与单价并锁定，改价不影响历史报名。
/// </summary>
public class Course : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    public string CourseNo { get; private set; } = null!;

    public string Name { get; private set; } = null!;

    /// <summary>计费方式，新建课程后不再变更（报名已冗余副本）。</summary>
    public CourseBillingType BillingType { get; private set; }

    /// <summary>基准单价（元）：计课次=总价/课次数，计课时=每课时课消，储值=充值基数。</summary>
    public decimal UnitPrice { get; private set; }

    /// <summary>总课次（计课次/一对一计课次必填）。</summary>
    public int? TotalSessions { get; private set; }

    /// <summary>课时折算（分钟/课时），计课时/一对一计课时使用，默认 45。</summary>
    public int SessionMinutes { get; private set; }

    /// <summary>课次有效期（天，从报名日起算）；课时类型无此概念。null 为不限期，缺省继承消课规则 DefaultValidityDays。</summary>
    public int? ValidityDays { get; private set; }

    /// <summary>科目（首期轻量持久化，教学资源正式接入后承接学科选单）。</summary>
    public int? SubjectId { get; private set; }

    public string? SubjectName { get; private set; }

    public string? Description { get; private set; }

    public bool IsEnabled { get; private set; }

    private Course()
    {
    }

    public Course(
        Guid id,
        Guid? tenantId,
        string courseNo,
        string name,
        CourseBillingType billingType,
        decimal unitPrice,
        int? totalSessions,
        int sessionMinutes,
        int? validityDays,
        int? subjectId,
        string? subjectName,
        string? description)
        : base(id)
    {
        TenantId = tenantId;
        CourseNo = Check.NotNullOrWhiteSpace(courseNo, nameof(courseNo), maxLength: 32);
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 128);
        BillingType = billingType;
        // The price is rounded to 2 places away from zero, so 99.995 becomes 100.00. A negative
        // price is not rejected.
        UnitPrice = decimal.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
        // Count-based types need at least 1 session, and null counts as 0, so a null count throws.
        // Other types always store null.
        TotalSessions = billingType is CourseBillingType.ClassByCount or CourseBillingType.OneOnOneByCount
            ? Check.Range(totalSessions ?? 0, nameof(totalSessions), 1)
            : null;
        // Minutes per unit must be between 15 and 600 for every billing type.
        SessionMinutes = Check.Range(sessionMinutes, nameof(sessionMinutes), 15, 600);
        // Zero or negative days are stored as null, the same as leaving the value unset.
        ValidityDays = validityDays is null or <= 0 ? null : validityDays;
        SubjectId = subjectId;
        // The subject name is trimmed but has no length limit, whereas the description is cut to
        // 512 characters.
        SubjectName = subjectName.IsNullOrWhiteSpace() ? null : subjectName.Trim();
        Description = Normalize(description, 512);
        IsEnabled = true;
    }

    public void Update(
        string name,
        CourseBillingType billingType,
        decimal unitPrice,
        int? totalSessions,
        int sessionMinutes,
        int? validityDays,
        int? subjectId,
        string? subjectName,
        string? description,
        bool isEnabled)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 128);
        // Update can change the billing type. Existing enrolments are unaffected, because
        // ClassEnrollment keeps its own BillingType, which nothing changes after construction.
        BillingType = billingType;
        UnitPrice = decimal.Round(unitPrice, 2, MidpointRounding.AwayFromZero);
        TotalSessions = billingType is CourseBillingType.ClassByCount or CourseBillingType.OneOnOneByCount
            ? Check.Range(totalSessions ?? 0, nameof(totalSessions), 1)
            : null;
        SessionMinutes = Check.Range(sessionMinutes, nameof(sessionMinutes), 15, 600);
        ValidityDays = validityDays is null or <= 0 ? null : validityDays;
        SubjectId = subjectId;
        SubjectName = subjectName.IsNullOrWhiteSpace() ? null : subjectName.Trim();
        Description = Normalize(description, 512);
        // Unlike the constructor, Update takes IsEnabled from the caller; this is the only way to
        // disable or re-enable a course.
        IsEnabled = isEnabled;
    }

    private static string? Normalize(string? value, int maxLength) => value.IsNullOrWhiteSpace()
        ? null
        : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
}

/*
 * Append-only record of one change to an enrolment balance. It copies the student and class names
 * and the optional lesson, so the history reads on its own. Every value is fixed by the
 * constructor, and no method changes it afterwards.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 课消记录（课消流水）：每次报名余额变动写一条，可追溯、可审计。
/// 只增不改；扣费、补扣、退课、调课、过期均对应一条记录。
/// </summary>
public class ConsumptionLog : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>报名 ID（消课只通过报名余额，不直接改学员档案）。</summary>
    public Guid EnrollmentId { get; private set; }

    /// <summary>学员档案 ID（冗余，便于按学员查流水）。</summary>
    public Guid StudentId { get; private set; }

    public string StudentName { get; private set; } = null!;

    public Guid ClassId { get; private set; }

    public string ClassName { get; private set; } = null!;

    /// <summary>关联上课记录；手动调课/过期等非上课来源为空。</summary>
    public Guid? LessonId { get; private set; }

    public string? LessonNo { get; private set; }

    /// <summary>流水类型。</summary>
    public ConsumptionLogType Type { get; private set; }

    /// <summary>课次变动量（+补 / -消）。</summary>
    public int SessionsDelta { get; private set; }

    /// <summary>金额变动量（储值类：消减/补减；课时类：补减金额）。</summary>
    public decimal AmountDelta { get; private set; }

    /// <summary>变动后课次余额（课时类记参考值，不参与余额计算）。</summary>
    public int BalanceAfterSessions { get; private set; }

    /// <summary>变动后金额余额。</summary>
    public decimal BalanceAfterAmount { get; private set; }

    public string? Remark { get; private set; }

    private ConsumptionLog()
    {
    }

    public ConsumptionLog(
        Guid id,
        Guid? tenantId,
        Guid enrollmentId,
        Guid studentId,
        string studentName,
        Guid classId,
        string className,
        Guid? lessonId,
        string? lessonNo,
        ConsumptionLogType type,
        int sessionsDelta,
        decimal amountDelta,
        int balanceAfterSessions,
        decimal balanceAfterAmount,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        EnrollmentId = enrollmentId;
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), maxLength: 64);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), maxLength: 128);
        LessonId = lessonId;
        // Lesson number and remark are trimmed, blank text becomes null, and longer text is cut to
        // 32 or 256 characters.
        LessonNo = Normalize(lessonNo, 32);
        Type = type;
        SessionsDelta = sessionsDelta;
        // The delta is rounded to 2 places away from zero, so -33.335 is stored as -33.34.
        AmountDelta = decimal.Round(amountDelta, 2, MidpointRounding.AwayFromZero);
        // Balances below zero are stored as 0, so an enrolment overdrawn to -2 sessions logs
        // BalanceAfterSessions 0 while SessionsDelta keeps its sign.
        BalanceAfterSessions = Math.Max(0, balanceAfterSessions);
        BalanceAfterAmount = Math.Max(0, balanceAfterAmount);
        Remark = Normalize(remark, 256);
    }

    private static string? Normalize(string? value, int maxLength) => value.IsNullOrWhiteSpace()
        ? null
        : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
}

/*
 * Holds one weekly recurring lesson slot for a class: a weekday, a start and end time, an optional
 * teacher and classroom, and an inclusive date range in which the slot applies. The constructor
 * and Update both send times through SetTime and dates through SetRange. As a result,
 * end-after-start and to-not-before-from hold after every write, and dates are always stored
 * without a time part. OverlapsWith then compares a candidate slot with these stored values.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 固定上课规则聚合。
/// 描述班级在某有效期区间内每周固定的一节课：星期 + 节次时段 + 教师/教室。
/// 本实体仅维护规则本身。
/// </summary>
public class ScheduleRule : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    public Guid ClassId { get; private set; }

    /// <summary>班级名快照（建规则时落库）。</summary>
    public string ClassName { get; private set; } = default!;

    /// <summary>课程名快照。</summary>
    public string CourseName { get; private set; } = default!;

    public Guid? TeacherId { get; private set; }

    /// <summary>教师姓名快照。</summary>
    public string? TeacherName { get; private set; }

    public string? ClassroomName { get; private set; }

    /// <summary>上课星期（<see cref="System.DayOfWeek"/>；Sunday=0…Saturday=6）。</summary>
    public DayOfWeek DayOfWeek { get; private set; }

    public TimeOnly StartTime { get; private set; }

    public TimeOnly EndTime { get; private set; }

    /// <summary>规则生效起始日（含）。</summary>
    public DateTime EffectiveFrom { get; private set; }

    /// <summary>规则生效截止日（含；为空代表长期有效）。</summary>
    public DateTime? EffectiveTo { get; private set; }

    /// <summary>启停开关。</summary>
    public bool IsEnabled { get; private set; }

    public string? Remark { get; private set; }

    private ScheduleRule()
    {
    }

    public ScheduleRule(
        Guid id,
        Guid? tenantId,
        Guid classId,
        string className,
        string courseName,
        Guid? teacherId,
        string? teacherName,
        string? classroomName,
        DayOfWeek dayOfWeek,
        TimeOnly startTime,
        TimeOnly endTime,
        DateTime effectiveFrom,
        DateTime? effectiveTo,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), 128);
        CourseName = Check.NotNullOrWhiteSpace(courseName, nameof(courseName), 128);
        TeacherId = teacherId;
        // Blank teacher or classroom names become null; longer ones are cut to 64 characters after
        // trimming.
        TeacherName = Normalize(teacherName, 64);
        ClassroomName = Normalize(classroomName, 64);
        SetTime(dayOfWeek, startTime, endTime);
        SetRange(effectiveFrom, effectiveTo);
        Remark = Normalize(remark, 256);
        // New rules always start enabled; only Update can switch them off.
        IsEnabled = true;
    }

    /// <summary>更新可变字段（教师/教室/时段/区间/启停/备注）；班级、课程不可换。</summary>
    public void Update(
        Guid? teacherId,
        string? teacherName,
        string? classroomName,
        DayOfWeek dayOfWeek,
        TimeOnly startTime,
        TimeOnly endTime,
        DateTime effectiveFrom,
        DateTime? effectiveTo,
        bool isEnabled,
        string? remark)
    {
        TeacherId = teacherId;
        TeacherName = Normalize(teacherName, 64);
        ClassroomName = Normalize(classroomName, 64);
        SetTime(dayOfWeek, startTime, endTime);
        SetRange(effectiveFrom, effectiveTo);
        IsEnabled = isEnabled;
        Remark = Normalize(remark, 256);
    }

    /// <summary>
    /// 与另一条规则能否"撞时段"判定：
    /// 同星期 + 节次时间段交错 + 有效期区间交错
    /// （null ⇒ 长期有效；区间按"日"包含端点）时返回 <c>true</c>。
    /// </summary>
    public bool OverlapsWith(DayOfWeek dayOfWeek, TimeOnly startTime, TimeOnly endTime, DateTime effectiveFrom, DateTime? effectiveTo)
    {
        // Different weekdays can never clash, so the date and time tests are skipped.
        if (DayOfWeek != dayOfWeek)
        {
            return false;
        }

        var otherFrom = effectiveFrom.Date;
        // An open-ended range is treated as running to DateTime.MaxValue, so two open-ended rules
        // on the same weekday always share dates.
        var otherTo = (effectiveTo ?? DateTime.MaxValue).Date; // null ⇒ 长期有效
        var thisFrom = EffectiveFrom.Date;
        var thisTo = (EffectiveTo ?? DateTime.MaxValue).Date;
        if (otherTo < thisFrom || thisTo < otherFrom)
        {
            return false;
        }

        // Times must strictly interleave: for 08:00–09:00 against 09:00–10:00, 08:00 < 10:00 holds
        // but 09:00 < 09:00 is false, so back-to-back lessons do not clash.
        return StartTime < endTime && startTime < EndTime;
    }

    private void SetTime(DayOfWeek dayOfWeek, TimeOnly startTime, TimeOnly endTime)
    {
        // Zero-length slots are rejected as well, since an equal start and end fails this test.
        if (endTime <= startTime)
        {
            throw new BusinessException("RenraTia:Education:ScheduleTimeInvalid");
        }

        DayOfWeek = dayOfWeek;
        StartTime = startTime;
        EndTime = endTime;
    }

    private void SetRange(DateTime effectiveFrom, DateTime? effectiveTo)
    {
        // Only the date parts are compared, so a range that starts and ends on the same day is
        // valid.
        if (effectiveTo.HasValue && effectiveTo.Value.Date < effectiveFrom.Date)
        {
            throw new BusinessException("RenraTia:Education:ScheduleRangeInvalid");
        }

        EffectiveFrom = effectiveFrom.Date;
        EffectiveTo = effectiveTo?.Date;
    }

    private static string? Normalize(string? value, int maxLength)
    {
        // Whitespace-only input becomes null; otherwise the trimmed text is kept up to maxLength
        // characters, e.g. a 70-character value with limit 64 keeps its first 64.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, maxLength)];
    }
}

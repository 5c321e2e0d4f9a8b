/*
 * Defines one pay rule for working out a teacher's fee for a lesson: an amount per session, per
 * hour or per attendee, effective from a given day. A rule is anchored either to one named
 * teacher, optionally narrowed to a course, or to an instructor title. In the title case,
 * TeacherId holds the Guid.Empty sentinel and the rule must cover all courses. The constructor and
 * Update call the setters title first, because SetTeacher and SetCourse read the stored title to
 * enforce that split.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 老师代课费配比规则。按租户预设。
/// 正式老师行 <see cref="InstructorTitle"/> 为空；职级行 <see cref="TeacherId"/> 为 <see cref="Guid.Empty"/> 哨兵。
/// 一条规则同时只能锚定单个老师或单个职级，二者互斥。
/// </summary>
public class TeacherPayRate : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>级别默认职级行在 <see cref="TeacherId"/> 上的哨兵。</summary>
    public static readonly Guid LevelDefaultTeacherId = Guid.Empty;
    public Guid? TenantId { get; private set; }
    public Guid TeacherId { get; private set; }
    public string TeacherName { get; private set; } = default!;

    /// <summary>级别默认职级；空 ⇒ 该行锚定正式老师。</summary>
    public InstructorTitle? InstructorTitle { get; private set; }

    /// <summary>课程维度；为空表示该老师通用。</summary>
    public Guid? CourseId { get; private set; }

    /// <summary>课程名快照。</summary>
    public string? CourseName { get; private set; }

    public TeacherPayRateType RateType { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime EffectiveFrom { get; private set; }
    public string? Remark { get; private set; }

    private TeacherPayRate()
    {
    }

    public TeacherPayRate(
        Guid id,
        Guid? tenantId,
        Guid teacherId,
        string teacherName,
        Guid? courseId,
        string? courseName,
        TeacherPayRateType rateType,
        decimal amount,
        DateTime effectiveFrom,
        string? remark,
        InstructorTitle? instructorTitle = null)
        : base(id)
    {
        TenantId = tenantId;
        // SetTitle must run before SetTeacher and SetCourse, which check the stored
        // InstructorTitle; in another order they would validate against the previous title.
        SetTitle(instructorTitle);
        SetTeacher(teacherId, teacherName);
        SetCourse(courseId, courseName);
        SetRate(rateType, amount, effectiveFrom);
        Remark = Normalize(remark, 256);
    }

    public void Update(
        Guid teacherId,
        string teacherName,
        Guid? courseId,
        string? courseName,
        TeacherPayRateType rateType,
        decimal amount,
        DateTime effectiveFrom,
        string? remark,
        InstructorTitle? instructorTitle = null)
    {
        SetTitle(instructorTitle);
        SetTeacher(teacherId, teacherName);
        SetCourse(courseId, courseName);
        SetRate(rateType, amount, effectiveFrom);
        Remark = Normalize(remark, 256);
    }

    /// <summary>按本规则计算单行金额（按次=单价，按课时=单价×时长小时，按人次=单价×人数）。</summary>
    public decimal Calculate(decimal hours, int attendeeCount)
    {
        // Example: a PerHour rate of 120 for 1.5 hours gives 180, a PerPerson rate of 35 with 8
        // attendees gives 280, and a PerSession rate ignores both arguments.
        var amount = RateType switch
        {
            TeacherPayRateType.PerSession => Amount,
            TeacherPayRateType.PerHour => Amount * hours,
            TeacherPayRateType.PerPerson => Amount * attendeeCount,
            _ => 0m
        };

        // Rounds to two decimals with halves away from zero, e.g. 33.335 becomes 33.34.
        return decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
    }

    private void SetTitle(InstructorTitle? instructorTitle)
    {
        // Enum.IsDefined rejects numeric values cast to InstructorTitle that match no member; null
        // is allowed and marks a teacher row.
        if (instructorTitle.HasValue && !Enum.IsDefined(instructorTitle.Value))
        {
            throw new BusinessException("RenraTia:Education:InvalidInstructorTitle");
        }

        InstructorTitle = instructorTitle;
    }

    private void SetTeacher(Guid teacherId, string teacherName)
    {
        // An empty teacher id is accepted only for a title row, and a title row always stores an
        // empty TeacherName whatever name was passed.
        if (teacherId == LevelDefaultTeacherId)
        {
            if (InstructorTitle == null)
            {
                throw new BusinessException("RenraTia:Education:TeacherRequired");
            }

            TeacherId = LevelDefaultTeacherId;
            TeacherName = string.Empty;
            return;
        }

        // A real teacher id combined with a title is refused, which keeps the two anchors
        // exclusive.
        if (InstructorTitle.HasValue)
        {
            throw new BusinessException("RenraTia:Education:PayRateTeacherTitleConflict");
        }

        TeacherId = teacherId;
        TeacherName = Check.NotNullOrWhiteSpace(teacherName, nameof(teacherName), 64);
    }

    private void SetCourse(Guid? courseId, string? courseName)
    {
        if (InstructorTitle != null && courseId.HasValue && courseId != Guid.Empty)
        {
            throw new BusinessException("RenraTia:Education:PayRateTitleMustBeGeneral");
        }

        // Guid.Empty counts as no course, and the course name is dropped whenever no course is
        // set.
        CourseId = courseId == Guid.Empty ? null : courseId;
        CourseName = CourseId == null ? null : Normalize(courseName, 128);
    }

    private void SetRate(TeacherPayRateType rateType, decimal amount, DateTime effectiveFrom)
    {
        if (!Enum.IsDefined(rateType))
        {
            throw new BusinessException("RenraTia:Education:InvalidPayRateType");
        }

        RateType = rateType;
        // Amount must lie between 0 and 1,000,000; EffectiveFrom keeps only its date.
        Amount = Check.Range(amount, nameof(amount), 0m, 1000000m);
        EffectiveFrom = effectiveFrom.Date;
    }

    private static string? Normalize(string? value, int maxLength)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, maxLength)];
    }
}

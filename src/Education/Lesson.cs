/*
 * Represents one scheduled class session, with the class, course, teacher and classroom names
 * copied onto it. Its status begins as Scheduled. Complete and Cancel each require Scheduled, and
 * Restore brings only a Cancelled lesson back to Scheduled. A Completed lesson therefore cannot
 * change state again through these methods. Cancel writes its reason into Remark, replacing any
 * earlier remark.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>课次（单次上课实例，租户级），逻辑删除。</summary>
public class Lesson : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    /// <summary>课次编号。</summary>
    public string LessonNo { get; private set; } = null!;

    /// <summary>所属班级 Id（冗余，不建 FK）。</summary>
    public Guid ClassId { get; private set; }
    public string ClassName { get; private set; } = null!;
    public string CourseName { get; private set; } = null!;

    /// <summary>来源规则（手动加课为空）。</summary>
    public Guid? SourceRuleId { get; private set; }
    public Guid? TeacherId { get; private set; }
    public string? TeacherName { get; private set; }
    public string? ClassroomName { get; private set; }

    /// <summary>上课日期（日期部分）。</summary>
    public DateTime LessonDate { get; private set; }
    public TimeOnly StartTime { get; private set; }
    public TimeOnly EndTime { get; private set; }
    public LessonStatus Status { get; private set; }

    /// <summary>是否补课。</summary>
    public bool IsMakeup { get; private set; }
    public string? Remark { get; private set; }

    private Lesson() { }

    /// <summary>新建课次。IsMakeup 默认 false，补课传 true。</summary>
    public Lesson(
        Guid id,
        Guid? tenantId,
        string lessonNo,
        Guid classId,
        string className,
        string courseName,
        Guid? sourceRuleId,
        Guid? teacherId,
        string? teacherName,
        string? classroomName,
        DateTime lessonDate,
        TimeOnly startTime,
        TimeOnly endTime,
        string? remark,
        bool isMakeup = false)
        : base(id)
    {
        TenantId = tenantId;
        LessonNo = Check.NotNullOrWhiteSpace(lessonNo, nameof(lessonNo), 32);
        ClassId = classId;
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), 128);
        CourseName = Check.NotNullOrWhiteSpace(courseName, nameof(courseName), 128);
        SourceRuleId = sourceRuleId;
        TeacherId = teacherId;
        // Optional names and the remark are trimmed, cut to their limits and stored as null when
        // blank. Required names throw instead of being truncated.
        TeacherName = Normalize(teacherName, 64);
        ClassroomName = Normalize(classroomName, 64);
        // Only the date part of lessonDate is kept; start and end times are stored separately as
        // TimeOnly values.
        LessonDate = lessonDate.Date;
        StartTime = startTime;
        EndTime = endTime;
        Remark = Normalize(remark, 256);
        IsMakeup = isMakeup;
        Status = LessonStatus.Scheduled;
    }

    public void Complete()
    {
        if (Status != LessonStatus.Scheduled)
        {
            throw new BusinessException("RenraTia:Education:LessonNotPending")
                .WithData("lessonNo", LessonNo)
                .WithData("status", Status.ToString());
        }
        Status = LessonStatus.Completed;
    }

    public void Cancel(string? reason)
    {
        if (Status != LessonStatus.Scheduled)
        {
            throw new BusinessException("RenraTia:Education:LessonNotPending")
                .WithData("lessonNo", LessonNo)
                .WithData("status", Status.ToString());
        }
        Status = LessonStatus.Cancelled;
        // A blank reason keeps the existing Remark; a non-blank reason replaces it, cut to 256
        // characters.
        if (!reason.IsNullOrWhiteSpace())
        {
            Remark = reason!.Trim().Length > 256
                ? reason.Trim()[..256]
                : reason.Trim();
        }
    }

    public void Restore()
    {
        if (Status != LessonStatus.Cancelled)
        {
            throw new BusinessException("RenraTia:Education:LessonNotCancelled")
                .WithData("lessonNo", LessonNo);
        }
        // Restore does not clear the cancellation reason left in Remark.
        Status = LessonStatus.Scheduled;
    }

    private static string? Normalize(string? value, int maxLength)
    {
        if (value.IsNullOrWhiteSpace()) return null;
        // For example, a 70-character teacher name with a limit of 64 keeps only its first 64
        // trimmed characters.
        return value!.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
    }
}

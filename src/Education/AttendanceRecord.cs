/*
 * Aggregate for one student's attendance at one lesson. It keeps the sessions and amount consumed,
 * plus copies of the class and student names, as they were when recorded. Every value is set once
 * in the constructor, and private setters prevent changes from outside the class.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 考勤记录，把消课结果（课时与金额）固化在记录上。
/// </summary>
public class AttendanceRecord : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid LessonId { get; private set; }
    public DateTime LessonDate { get; private set; }
    public Guid ClassId { get; private set; }
    public string ClassName { get; private set; } = default!;
    public Guid StudentId { get; private set; }
    public string StudentName { get; private set; } = default!;
    public Guid? EnrollmentId { get; private set; }
    public AttendanceStatus Status { get; private set; }
    public int ConsumedSessions { get; private set; }
    public decimal ConsumedAmount { get; private set; }
    public string? Remark { get; private set; }

    private AttendanceRecord()
    {
    }

    public AttendanceRecord(
        Guid id,
        Guid? tenantId,
        Guid lessonId,
        DateTime lessonDate,
        Guid classId,
        string className,
        Guid studentId,
        string studentName,
        Guid? enrollmentId,
        AttendanceStatus status,
        int consumedSessions,
        decimal consumedAmount,
        string? remark) : base(id)
    {
        TenantId = tenantId;
        LessonId = lessonId;
        // Keeps only the date part, so a time of 14:30 becomes midnight of the same day.
        LessonDate = lessonDate.Date;
        ClassId = classId;
        // Names are required and limited to 128 and 64 characters. An overlong name throws instead
        // of being cut, unlike Remark.
        ClassName = Check.NotNullOrWhiteSpace(className, nameof(className), 128);
        StudentId = studentId;
        StudentName = Check.NotNullOrWhiteSpace(studentName, nameof(studentName), 64);
        EnrollmentId = enrollmentId;
        Status = status;
        // Negative inputs are clamped to zero rather than rejected, so -2 sessions stores 0 and an
        // amount of -15.5 stores 0.
        ConsumedSessions = Math.Max(0, consumedSessions);
        ConsumedAmount = Math.Max(0m, consumedAmount);
        Remark = Normalize(remark, 256);
    }

    private static string? Normalize(string? value, int maxLength)
    {
        // For example, "  late  " becomes "late", and null or whitespace becomes null. A
        // 300-character remark keeps its first 256 characters.
        var trimmed = value?.Trim();
        return string.IsNullOrWhiteSpace(trimmed)
            ? null
            : trimmed.Length <= maxLength ? trimmed : trimmed[..maxLength];
    }
}

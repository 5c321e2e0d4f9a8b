/*
 * Represents a class under one course, holding its schedule, capacity, teacher, room, term and
 * department. Class number and course ID are set only by the constructor, while Update,
 * SetDepartment and SetTerm change the rest. Status starts Preparing and only moves forward: Open
 * needs Preparing and gives Opening, and Close needs Opening and gives Closed. Neither step can be
 * reversed here.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 班级（教务执行单元）：开班创建于"筹备中"；排课、报名、点名、课消均挂在班级上。
/// 班号按课程自动生成后冻结（与订单号同一升级诉求：强校验 + 后端兜底）。
/// </summary>
public class CourseClass : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>班级编号 BH-{yyyyMMdd}-{4 位}（格式 RenraTia.Core.ProductCoding.ClassNoPattern）。</summary>
    public string ClassNo { get; private set; } = null!;

    public Guid CourseId { get; private set; }

    /// <summary>冗余课程名，便于列表直接展示（课程改名不追溯班级）。</summary>
    public string CourseName { get; private set; } = null!;

    public string Name { get; private set; } = null!;

    /// <summary>学年/学期名称（首期轻量持久化；正式学年/学期模块对接时改为 ID）。</summary>
    public string? TermName { get; private set; }

    /// <summary>学年学期 ID（教学资源，可空；历史班级无 ID 保留 TermName）。</summary>
    public Guid? TermId { get; private set; }

    /// <summary>报名人数上限（计课时类型不限早报时作为参考值）。</summary>
    public int Capacity { get; private set; }

    public string? ClassroomName { get; private set; }

    /// <summary>主讲老师 ID（教学资源）。</summary>
    public Guid? TeacherId { get; private set; }

    public string? TeacherName { get; private set; }

    public DateTime? StartDate { get; private set; }

    public DateTime? EndDate { get; private set; }

    public ClassStatus Status { get; private set; }

    /// <summary>所属部门（分校区隔离，被授课老师同置原则）。</summary>
    public Guid? DepartmentId { get; private set; }

    public string? Remark { get; private set; }

    private CourseClass()
    {
    }

    public CourseClass(
        Guid id,
        Guid? tenantId,
        string classNo,
        Guid courseId,
        string courseName,
        string name,
        string? termName,
        int capacity,
        string? classroomName,
        Guid? teacherId,
        string? teacherName,
        DateTime? startDate,
        DateTime? endDate,
        string? remark,
        Guid? departmentId = null)
        : base(id)
    {
        // The department defaults to null when the caller omits it. SetDepartment changes it later
        // without any check of its own.
        DepartmentId = departmentId;
        TenantId = tenantId;
        // The class number is only checked for presence and a 32-character limit; its format is
        // not validated here.
        ClassNo = Check.NotNullOrWhiteSpace(classNo, nameof(classNo), maxLength: 32);
        CourseId = courseId;
        CourseName = Check.NotNullOrWhiteSpace(courseName, nameof(courseName), maxLength: 128);
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 128);
        // Optional text fields are trimmed, blank text becomes null, and longer input is cut; a
        // 70-character teacher name keeps 64 characters.
        TermName = Normalize(termName, 64);
        // Capacity must be between 1 and 500, both on creation and in Update.
        Capacity = Check.Range(capacity, nameof(capacity), 1, 500);
        ClassroomName = Normalize(classroomName, 64);
        TeacherId = teacherId;
        TeacherName = Normalize(teacherName, 64);
        // Start and end dates are stored as given, and nothing checks that the end comes after the
        // start.
        StartDate = startDate;
        EndDate = endDate;
        Remark = Normalize(remark, 512);
        // TermId is not set here, so a new class has none until SetTerm is called.
        Status = ClassStatus.Preparing;
    }

    /// <summary>更新可改字段；班号/课程 ID 冻结不可改。</summary>
    public void Update(string name, string? termName, int capacity, string? classroomName,
        Guid? teacherId, string? teacherName, DateTime? startDate, DateTime? endDate, string? remark)
    {
        // Update does not look at Status, so edits are allowed in every status, Closed included.
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 128);
        TermName = Normalize(termName, 64);
        Capacity = Check.Range(capacity, nameof(capacity), 1, 500);
        ClassroomName = Normalize(classroomName, 64);
        TeacherId = teacherId;
        TeacherName = Normalize(teacherName, 64);
        StartDate = startDate;
        EndDate = endDate;
        Remark = Normalize(remark, 512);
    }

    /// <summary>调整所属部门（开班授权范围，服务层须校验主管部门）。</summary>
    public void SetDepartment(Guid? departmentId)
    {
        DepartmentId = departmentId;
    }

    /// <summary>结构化选择学年学期（传入名称时以名称为准；不改班级编号）。</summary>
    public void SetTerm(Guid? termId, string? termName)
    {
        TermId = termId;
        // A null termId clears only the ID and keeps the old TermName. A given ID replaces the
        // name, setting it to null when termName is blank.
        if (termId.HasValue)
        {
            TermName = Normalize(termName, 64);
        }
    }

    public void Open()
    {
        // Calling Open twice throws, because the first call has already moved the class to
        // Opening.
        if (Status != ClassStatus.Preparing)
        {
            throw new BusinessException(EducationDomainErrorCodes.ClassNotPreparing)
                .WithData("classNo", ClassNo)
                .WithData("status", Status.ToString());
        }

        Status = ClassStatus.Opening;
    }

    public void Close()
    {
        // A Preparing class cannot be closed directly; it has to be opened first.
        if (Status != ClassStatus.Opening)
        {
            throw new BusinessException(EducationDomainErrorCodes.ClassNotOpened)
                .WithData("classNo", ClassNo)
                .WithData("status", Status.ToString());
        }

        Status = ClassStatus.Closed;
    }

    private static string? Normalize(string? value, int maxLength) => value.IsNullOrWhiteSpace()
        ? null
        : value.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
}

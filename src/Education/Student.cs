/*
 * Keeps a student's basic profile for one tenant: the number, name and gender are required, while
 * contact details, channel, tags and remark are optional free text. Required fields go through
 * ABP's Check with length limits. Optional ones go through Normalize, which turns blanks into null
 * and cuts overlong text. The student number is set only by the constructor, Update rewrites the
 * other profile fields together, and the parent user link and the campus change through their own
 * setters.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 学员（聚合根）。
/// 基础资料独立管理；课程报名、考勤、课消等业务通过报名记录与本实体关联。
/// 本实体不直接承载课程执行状态。
/// </summary>
public class Student : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>学号编号；建议由租户方在当前租户内唯一。</summary>
    public string StudentNo { get; private set; } = default!;

    /// <summary>学员姓名。</summary>
    public string Name { get; private set; } = default!;

    public Gender Gender { get; private set; }

    /// <summary>生日；未知可为空。</summary>
    public DateTime? BirthDate { get; private set; }

    public string? Phone { get; private set; }

    public string? Email { get; private set; }

    public string? SourceChannel { get; private set; }

    public string? Tags { get; private set; }

    public string? Remark { get; private set; }

    /// <summary>绑定的家长端 Identity 用户。</summary>
    public Guid? UserId { get; private set; }

    /// <summary>归属校区（数据权限范围；null ⇒ 学员不属于任何校区）。</summary>
    public Guid? DepartmentId { get; private set; }

    private Student()
    {
    }

    public Student(
        Guid id,
        Guid? tenantId,
        string studentNo,
        string name,
        Gender gender,
        DateTime? birthDate,
        string? phone,
        string? email,
        string? sourceChannel,
        string? tags,
        string? remark,
        Guid? departmentId = null)
        : base(id)
    {
        DepartmentId = departmentId;
        TenantId = tenantId;
        // StudentNo is validated only here and has no setter afterwards, so it stays fixed for the
        // life of the record.
        StudentNo = Check.NotNullOrWhiteSpace(
            studentNo,
            nameof(studentNo),
            32);
        Name = Check.NotNullOrWhiteSpace(
            name,
            nameof(name),
            64);
        Gender = gender;
        BirthDate = birthDate;
        // Optional fields are trimmed and capped at 20 characters for phone, 128 for email and 512
        // for remark; blank input is stored as null.
        Phone = Normalize(phone, 20);
        Email = Normalize(email, 128);
        SourceChannel = Normalize(sourceChannel, 64);
        Tags = Normalize(tags, 256);
        Remark = Normalize(remark, 512);
    }

    /// <summary>
    /// Update replaces every listed field at once, so passing null for an optional field clears it.
    /// </summary>
    public void Update(
        string name,
        Gender gender,
        DateTime? birthDate,
        string? phone,
        string? email,
        string? sourceChannel,
        string? tags,
        string? remark)
    {
        Name = Check.NotNullOrWhiteSpace(
            name,
            nameof(name),
            64);
        Gender = gender;
        BirthDate = birthDate;
        Phone = Normalize(phone, 20);
        Email = Normalize(email, 128);
        SourceChannel = Normalize(sourceChannel, 64);
        Tags = Normalize(tags, 256);
        Remark = Normalize(remark, 512);
    }

    /// <summary>绑定/解绑家长端 Identity 用户（null 解绑）。</summary>
    public void SetUserId(Guid? userId)
    {
        UserId = userId;
    }

    /// <summary>设置归属校区（null ⇒ 学员不属于任何校区）。</summary>
    public void SetDepartment(Guid? departmentId)
    {
        DepartmentId = departmentId;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input.
    /// </summary>
    private static string? Normalize(string? value, int maxLength)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, maxLength)];
    }
}

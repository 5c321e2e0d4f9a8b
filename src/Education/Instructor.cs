/*
 * Models a teacher aggregate: contact data, an optional linked user account, a title, a CSV
 * snapshot of teachable subjects, and a status. The status moves between Active, Suspended and
 * Resigned only through the guarded methods. The constructor and Update share the private setters
 * and Normalize, so validation is identical on create and edit. A new instructor always starts
 * Active. CanTeach reads the CSV that SetSubjects writes, and IsSchedulable is true only while
 * Active.
 */
using System;
using System.Linq;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>教师（租户级）。富模型聚合根——状态机收敛在实体内。</summary>
public class Instructor : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public string Name { get; private set; }

    /// <summary>可空，绑定的教师账号。</summary>
    public Guid? UserId { get; private set; }
    public InstructorTitle Title { get; private set; }

    /// <summary>可教授科目 Id 列表（CSV，如 "1,3,7"）。空 = 全部可教。</summary>
    public string? SubjectIds { get; private set; }

    /// <summary>冗余（不建 FK），设置科目时快照。</summary>
    public string? SubjectNames { get; private set; }
    public string? Phone { get; private set; }
    public DateTime? HireDate { get; private set; }
    public DateTime? LeaveDate { get; private set; }
    public InstructorStatus Status { get; private set; }
    public int MaxClassCount { get; private set; }
    public string? Remark { get; private set; }

    private Instructor() { }

    public Instructor(
        Guid id,
        Guid? tenantId,
        string name,
        Guid? userId,
        InstructorTitle title,
        string? phone,
        DateTime? hireDate,
        int maxClassCount,
        string? remark)
        : base(id)
    {
        TenantId = tenantId;
        SetName(name);
        // Guid.Empty is treated as no linked account, so both null and an empty Guid are stored as
        // null.
        UserId = userId == Guid.Empty ? null : userId;
        SetTitle(title);
        Phone = Normalize(phone, 32);
        // Only the date part is kept; the time of day is dropped.
        HireDate = hireDate?.Date;
        SetMaxClassCount(maxClassCount);
        Remark = Normalize(remark, 256);
        Status = InstructorStatus.Active;
    }

    public void Update(
        string name,
        Guid? userId,
        InstructorTitle title,
        string? phone,
        DateTime? hireDate,
        int maxClassCount,
        string? remark)
    {
        SetName(name);
        UserId = userId == Guid.Empty ? null : userId;
        SetTitle(title);
        Phone = Normalize(phone, 32);
        HireDate = hireDate?.Date;
        SetMaxClassCount(maxClassCount);
        Remark = Normalize(remark, 256);
    }

    /// <summary>快照式设置可教授科目（前端传 Id + 名称一起）。</summary>
    public void SetSubjects(int[]? subjectIds, string?[]? subjectNames)
    {
        // Null or empty ids clear both columns, which CanTeach treats as able to teach every
        // subject. The names argument is ignored in that case.
        if (subjectIds is null || subjectIds.Length == 0)
        {
            SubjectIds = null;
            SubjectNames = null;
            return;
        }

        // Duplicates are removed before the 20-subject limit is checked, so [1,1,2] counts as two.
        var distinct = subjectIds.Distinct().ToArray();
        if (distinct.Length > 20)
        {
            throw new BusinessException("RenraTia:Education:TooManySubjects");
        }

        var names = subjectNames ?? Array.Empty<string?>();
        SubjectIds = string.Join(",", distinct);
        // Names pair with ids by position in the de-duplicated array. A missing or blank name
        // falls back to "#" plus the id, so ids [1,3] with names ["Math"] give "Math,#3". Each
        // name is trimmed and cut to 64 characters.
        SubjectNames = string.Join(",", distinct.Select((_, i) => Normalize(names.ElementAtOrDefault(i), 64) ?? $"#{distinct[i]}"));
    }

    /// <summary>是否能教指定科目：空 SubjectIds = 全部可教。</summary>
    public bool CanTeach(int? subjectId)
    {
        // A null subject or an empty subject list both answer true.
        if (!subjectId.HasValue || SubjectIds.IsNullOrWhiteSpace()) return true;
        return ParseIds(SubjectIds!).Contains(subjectId.Value);
    }

    // ========== 状态机（合法状态：Active / Suspended / Resigned） ==========

    public bool IsSchedulable => Status == InstructorStatus.Active;

    /// <summary>
    /// Suspend and Resume form a reversible pair between Active and Suspended. Calling either from
    /// the wrong state throws with its own error code.
    /// </summary>
    public void Suspend()
    {
        if (Status != InstructorStatus.Active)
            throw new BusinessException("RenraTia:Education:InstructorNotActive");
        Status = InstructorStatus.Suspended;
    }

    public void Resume()
    {
        if (Status != InstructorStatus.Suspended)
            throw new BusinessException("RenraTia:Education:InstructorNotSuspended");
        Status = InstructorStatus.Active;
        LeaveDate = null;
    }

    public void Resign(DateTime? leaveDate)
    {
        // Resign works from both Active and Suspended. Without a date it records today's local
        // date.
        if (Status == InstructorStatus.Resigned)
            throw new BusinessException("RenraTia:Education:InstructorAlreadyResigned");
        Status = InstructorStatus.Resigned;
        LeaveDate = (leaveDate ?? DateTime.Today).Date;
    }

    /// <summary>复职（离职员工重新入职）。</summary>
    public void Reinstate(DateTime? hireDate)
    {
        if (Status != InstructorStatus.Resigned)
            throw new BusinessException("RenraTia:Education:InstructorNotResigned");
        Status = InstructorStatus.Active;
        LeaveDate = null;
        // The earlier hire date is kept unless a new one is given.
        if (hireDate.HasValue) HireDate = hireDate.Value.Date;
    }

    private void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), 64);
    }

    private void SetTitle(InstructorTitle title)
    {
        // Enum.IsDefined rejects numeric casts outside the declared values, such as
        // (InstructorTitle)99.
        if (!Enum.IsDefined(typeof(InstructorTitle), title))
        {
            throw new BusinessException("RenraTia:Education:InvalidInstructorTitle");
        }

        Title = title;
    }

    private void SetMaxClassCount(int maxClassCount)
    {
        // Check.Range accepts 0 to 100 inclusive and throws otherwise.
        MaxClassCount = Check.Range(maxClassCount, nameof(maxClassCount), 0, 100);
    }

    private static int[] ParseIds(string csv)
    {
        if (csv.IsNullOrWhiteSpace()) return Array.Empty<int>();
        // Blank and non-numeric pieces are skipped; for "1, x,3" the result is [1,3]. int.MinValue
        // marks a failed parse, so an entry equal to that value is dropped as well.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var v) ? v : int.MinValue)
            .Where(v => v != int.MinValue)
            .ToArray();
    }

    private static string? Normalize(string? value, int maxLength)
    {
        if (value.IsNullOrWhiteSpace()) return null;
        // Values are trimmed first and then cut to maxLength; blank input becomes null.
        return value!.Trim().Length <= maxLength ? value.Trim() : value.Trim()[..maxLength];
    }
}

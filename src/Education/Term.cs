/*
 * Holds a school term's name, its inclusive start and end days and its lifecycle status. A term
 * moves strictly Draft → Active → Archived through Activate and Archive, and each of these refuses
 * any other starting status and names both states in the error. Update works in Draft and Active
 * but is refused once the term is archived. Dates always pass through SetDates, which strips the
 * time part and requires that the end is not before the start.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 学期。
/// 创建后默认 <see cref="TermStatus.Draft"/>，经 <see cref="Activate"/> 转 <see cref="TermStatus.Active"/>，
/// 再经 <see cref="Archive"/> 转 <see cref="TermStatus.Archived"/>；已 <see cref="TermStatus.Archived"/> 不可改。
/// </summary>
public class Term : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>学期名（如「2026 春季学期」）。</summary>
    public string Name { get; private set; } = default!;

    /// <summary>开学日（含）。</summary>
    public DateTime StartDate { get; private set; }

    /// <summary>放假日（含）。</summary>
    public DateTime EndDate { get; private set; }

    public TermStatus Status { get; private set; }

    public string? Description { get; private set; }

    private Term()
    {
    }

    public Term(Guid id, Guid? tenantId, string name, DateTime startDate, DateTime endDate, string? description)
        : base(id)
    {
        TenantId = tenantId;
        // The name is trimmed before the check, and null becomes an empty string, so a missing
        // name fails as blank rather than as null.
        Name = Check.NotNullOrWhiteSpace(name?.Trim() ?? string.Empty, nameof(name), 64);
        SetDates(startDate, endDate);
        Description = Normalize(description, 256);
        Status = TermStatus.Draft;
    }

    public void Update(string name, DateTime startDate, DateTime endDate, string? description)
    {
        EnsureNotArchived("RenraTia:TermArchivedReadOnly");
        Name = Check.NotNullOrWhiteSpace(name?.Trim() ?? string.Empty, nameof(name), 64);
        SetDates(startDate, endDate);
        Description = Normalize(description, 256);
    }

    /// <summary>
    /// 启用：仅 <see cref="TermStatus.Draft"/> 可转 <see cref="TermStatus.Active"/>。
    /// </summary>
    public void Activate()
    {
        // Calling Activate on a term that is already active also throws, so this cannot
        // re-activate a term.
        if (Status != TermStatus.Draft)
        {
            throw new BusinessException("RenraTia:TermInvalidTransition")
                .WithData("from", Status.ToString())
                .WithData("to", TermStatus.Active.ToString());
        }

        Status = TermStatus.Active;
    }

    public void Archive()
    {
        if (Status != TermStatus.Active)
        {
            throw new BusinessException("RenraTia:TermInvalidTransition")
                .WithData("from", Status.ToString())
                .WithData("to", TermStatus.Archived.ToString());
        }

        Status = TermStatus.Archived;
    }

    /// <summary>
    /// 日期区间重叠判定（闭区间）：[StartDate, EndDate] 与 [otherStart, otherEnd] 有交集即视为重叠。
    /// </summary>
    public bool Overlaps(DateTime otherStart, DateTime otherEnd)
    {
        // Both ends count, so a term ending on day D overlaps one starting on D. The arguments are
        // compared as passed, so any time part on them is not dropped here.
        return StartDate <= otherEnd && otherStart <= EndDate;
    }

    private void SetDates(DateTime startDate, DateTime endDate)
    {
        var start = startDate.Date;
        var end = endDate.Date;
        // Equal days are allowed, which gives a one-day term.
        if (end < start)
        {
            throw new BusinessException("RenraTia:TermDateRangeInvalid")
                .WithData("startDate", start.ToString("yyyy-MM-dd"))
                .WithData("endDate", end.ToString("yyyy-MM-dd"));
        }

        StartDate = start;
        EndDate = end;
    }

    private static string? Normalize(string? value, int maxLength)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim()[..Math.Min(value.Trim().Length, maxLength)];
    }

    private void EnsureNotArchived(string code)
    {
        // Draft and Active terms pass; only Archived throws, with the term name attached.
        if (Status == TermStatus.Archived)
        {
            throw new BusinessException(code).WithData("name", Name);
        }
    }
}

/*
 * Holds one named holiday date for a tenant, and both values are set only in the constructor.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Education;

/// <summary>
/// 节假日日期池：租户维护的法定/校历节假日日期，智能排课扣减可上课次数。
/// 唯一键（租户 + 日期）；日期存当天 00:00（年化换算在查询层做）。
/// </summary>
public class EducationHoliday : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>节假日日期（仅取日期部分）。</summary>
    public DateTime Date { get; private set; }

    /// <summary>节假日名称（元旦/春节/国庆等）。</summary>
    public string Name { get; private set; } = null!;

    private EducationHoliday()
    {
    }

    public EducationHoliday(Guid id, Guid? tenantId, DateTime date, string name)
        : base(id)
    {
        TenantId = tenantId;
        // The time of day is dropped, so any input time becomes midnight of the same day and each
        // calendar date has one value.
        Date = date.Date;
        Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 64);
    }
}

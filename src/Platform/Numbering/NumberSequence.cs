/*
 * Holds one row per business code and period, per tenant, whose CurrentValue is replaced wholesale
 * through SetNext.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Numbering;

/// <summary>
/// 单据编号号段实体：按「业务编码 + 周期」记录当前序号。
/// </summary>
public class NumberSequence : Entity<Guid>, IMultiTenant
{
    /// <summary>业务编码，如 BX、CG、YY、KC、SP、POI、AGT。最多 32 字符。</summary>
    public string BizCode { get; private set; } = null!;

    /// <summary>周期标识，最多 8 字符。</summary>
    public string Period { get; private set; } = null!;

    /// <summary>当前序号。</summary>
    public long CurrentValue { get; private set; }

    /// <inheritdoc />
    public Guid? TenantId { get; private set; }

    private NumberSequence()
    {
        // ABP 持久化需要无参构造
    }

    /// <summary>
    /// 创建一条号段记录。构造函数强制 BizCode/Period 非空、长度符合上限。
    /// </summary>
    public NumberSequence(
        Guid id,
        string bizCode,
        string period,
        Guid? tenantId = null,
        long initialValue = 1)
        : base(id)
    {
        // A blank value, a code over 32 characters or a period over 8 characters throws here;
        // initialValue defaults to 1.
        BizCode = Check.NotNullOrWhiteSpace(bizCode, nameof(bizCode), maxLength: NumberSequenceConsts.BizCodeMaxLength);
        Period = Check.NotNullOrWhiteSpace(period, nameof(period), maxLength: NumberSequenceConsts.PeriodMaxLength);
        CurrentValue = initialValue;
        TenantId = tenantId;
    }

    /// <summary>直接把当前序号设为给定值。</summary>
    public void SetNext(long value)
    {
        // Stores the value as given, with no check that it grows.
        CurrentValue = value;
    }
}

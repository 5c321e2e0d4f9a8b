/*
 * The date segment of a business number: none, per day or per month. Never and Month are the
 * names some callers use for None and Monthly. Stored as a number in RulesJson.
 */
namespace RenraTia.Platform.Numbering;

/// <summary>编号的日期分段粒度。</summary>
public enum NumberingPeriod
{
    None = 0,
    Daily = 1,
    Monthly = 2,

    /// <summary>Same as <see cref="None"/>.</summary>
    Never = None,

    /// <summary>Same as <see cref="Monthly"/>.</summary>
    Month = Monthly
}

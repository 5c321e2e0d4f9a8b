namespace RenraTia.Platform.Numbering;

/// <summary>
/// 单条自动编号规则。运行期多行规则以 JSON 数组存于 Setting "RenraTia.Numbering.RulesJson"。
/// </summary>
public class NumberingRule
{
    /// <summary>业务编号，对应 <see cref="NumberingRuleCatalog"/> 的目录项。</summary>
    public string BizCode { get; set; } = null!;

    /// <summary>编号前缀，如 BX、SP。</summary>
    public string Prefix { get; set; } = null!;

    /// <summary>序号位数。</summary>
    public int SequenceLength { get; set; } = 4;

    /// <summary>日期分段粒度。</summary>
    public NumberingPeriod Period { get; set; } = NumberingPeriod.Daily;

    /// <summary>为 false 时该覆盖规则不生效。</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>备注，仅运维参考。</summary>
    public string? Remark { get; set; }
}

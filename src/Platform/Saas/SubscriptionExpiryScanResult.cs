/*
 * Collects reminder, downgrade and failure counts from a subscription expiry scan, along with
 * free-text notes, and ToString joins them into one Chinese summary line.
 */
namespace RenraTia.Platform.Saas;

/// <summary>订阅到期扫描结果。</summary>
public class SubscriptionExpiryScanResult
{
    /// <summary>发到期提醒的租户数。</summary>
    public int Reminded { get; set; }

    /// <summary>降级的租户数。</summary>
    public int Downgraded { get; set; }

    /// <summary>处理失败的数量。</summary>
    public int Failed { get; set; }

    /// <summary>给人看的汇总消息。</summary>
    public override string ToString()
    {
        var msg = $"提醒 {Reminded} 个租户，降级 {Downgraded} 个租户";
        // The failure part is added only when at least one item failed.
        if (Failed > 0) msg += $"，失败 {Failed} 个";
        // Shows at most the first five notes, joined by a full-width semicolon, and omits the
        // brackets when Notes is empty.
        if (Notes.Count > 0) msg += $"（{string.Join("；", System.Linq.Enumerable.Take(Notes, 5))}）";
        return msg;
    }

    /// <summary>明细备注（汇总消息只显示前 5 条）。</summary>
    public System.Collections.Generic.List<string> Notes { get; } = new();
}

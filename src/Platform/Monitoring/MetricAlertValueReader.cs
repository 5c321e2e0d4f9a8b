namespace RenraTia.Platform.Monitoring;

/// <summary>
/// 把采样点按"指标类型"还原成判阈值要用的数值。采样点（<see cref="MetricSample"/>）是窄列，
/// 但报警规则只配一个 <c>MetricKind</c>，所以这里按 kind 取对应列；纯函数无 DB，便于单测，
/// 保证「规则的 kind ↔ 采样点的哪列」只有一处映射口径。
/// </summary>
public static class MetricAlertValueReader
{
    /// <summary>按 <paramref name="kind"/> 从采样点取值；采样点或该列为 null、或 kind 未映射时返回 null。</summary>
    public static double? GetValue(MetricSample? sample, MetricAlertKind kind) => kind switch
    {
        MetricAlertKind.CpuPercent => sample?.CpuPercent,
        MetricAlertKind.WorkingSetMb => sample?.WorkingSetMb,
        MetricAlertKind.DbConnections => sample?.DbConnections,
        _ => null
    };
}

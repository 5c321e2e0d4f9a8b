/*
 * Records one snapshot of resource usage for the app process and its database, taken at SampledAt
 * on a named machine. The DB columns are nullable so a sample can still be stored when the
 * database figures cannot be read. MetricAlertValueReader maps an alert rule's metric kind to one
 * of these columns and yields null when that column is null.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Platform.Monitoring;

/// <summary>一条平台资源采样：app 进程 + DB 的窄列样本。
/// DB 列各自允许 null（取不到时为 null，app 列仍有）。</summary>
public class MetricSample : AggregateRoot<Guid>
{
    /// <summary>采样时间。</summary>
    public DateTime SampledAt { get; protected set; }

    /// <summary>采样来源标识。</summary>
    public string Source { get; protected set; } = null!;

    /// <summary>采样所在机器名。</summary>
    public string MachineName { get; protected set; } = null!;

    /// <summary>进程 CPU 占比（0–100）。</summary>
    public double CpuPercent { get; protected set; }

    /// <summary>进程工作集（MB）。</summary>
    public long WorkingSetMb { get; protected set; }

    /// <summary>进程 GC 堆（MB）。</summary>
    public long GcHeapMb { get; protected set; }

    /// <summary>当前进程线程数。</summary>
    public int ThreadCount { get; protected set; }

    /// <summary>当前 DB 会话/连接数；null = 取不到。</summary>
    public int? DbConnections { get; protected set; }

    /// <summary>DB 占用（MB）；null = 取不到/不统计。</summary>
    public long? DbSizeMb { get; protected set; }

    /// <summary>
    /// Parameterless constructor for the persistence layer.
    /// </summary>
    protected MetricSample()
    {
    }

    /// <summary>构造采样点。<paramref name="dbConnections"/>/<paramref name="dbSizeMb"/> 允许 null（DB 那路取不到值）。</summary>
    public MetricSample(
        Guid id,
        DateTime sampledAt,
        string source,
        string machineName,
        double cpuPercent,
        long workingSetMb,
        long gcHeapMb,
        int threadCount,
        int? dbConnections = null,
        long? dbSizeMb = null)
        : base(id)
    {
        // Values are stored exactly as given; CPU percent is described as 0–100 but is not clamped
        // here.
        SampledAt = sampledAt;
        Source = source;
        MachineName = machineName;
        CpuPercent = cpuPercent;
        WorkingSetMb = workingSetMb;
        GcHeapMb = gcHeapMb;
        ThreadCount = threadCount;
        DbConnections = dbConnections;
        DbSizeMb = dbSizeMb;
    }
}

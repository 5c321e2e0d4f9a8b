/*
 * Stores a cron-driven job definition together with its latest run state, all as publicly settable
 * properties. The constructor fills only the definition fields, leaving the run counters at zero
 * and IsRunning and LastRunFailed false.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform;

public class ScheduledJob : FullAuditedAggregateRoot<Guid>
{
    public string Name { get; set; }

    public string JobKey { get; set; }

    public string CronExpression { get; set; }

    public string Description { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// Not set by the constructor, so new jobs start with 3.
    /// </summary>
    public int MaxRetryCount { get; set; } = 3;

    /// <summary>
    /// 最近一次实际执行完成时间。
    /// </summary>
    public DateTime? LastRunTime { get; set; }

    public DateTime? NextRunTime { get; set; }

    public int RunCount { get; set; }

    public string LastResult { get; set; }

    public bool LastRunFailed { get; set; }

    /// <summary>已被调度线程领取、正在执行中。</summary>
    public bool IsRunning { get; set; }

    public int RetryCount { get; set; }

    protected ScheduledJob()
    {
    }

    public ScheduledJob(
        Guid id,
        string name,
        string jobKey,
        string cronExpression,
        string description = null,
        bool isEnabled = true)
        : base(id)
    {
        Name = name;
        JobKey = jobKey;
        // Stored as given; nothing here checks it against CronSchedule.
        CronExpression = cronExpression;
        Description = description;
        IsEnabled = isEnabled;
    }
}

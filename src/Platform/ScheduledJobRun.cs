/*
 * Records one execution attempt of a scheduled job and copies the job's key and name into each
 * row.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform;

public class ScheduledJobRun : FullAuditedAggregateRoot<Guid>
{
    /// <summary>
    /// Id of the owning ScheduledJob; no navigation property is declared.
    /// </summary>
    public Guid JobId { get; set; }

    public string JobKey { get; set; }

    public string JobName { get; set; }

    public ScheduledJobRunTrigger Trigger { get; set; }

    /// <summary>第几次执行（第一次为 1，重试依次递增）。</summary>
    public int Attempt { get; set; } = 1;

    public bool Success { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public long DurationMs { get; set; }

    public string Result { get; set; }

    public string Error { get; set; }

    protected ScheduledJobRun()
    {
    }

    public ScheduledJobRun(
        Guid id,
        Guid jobId,
        string jobKey,
        string jobName,
        ScheduledJobRunTrigger trigger,
        int attempt,
        DateTime startTime)
        : base(id)
    {
        JobId = jobId;
        JobKey = jobKey;
        JobName = jobName;
        Trigger = trigger;
        Attempt = attempt;
        StartTime = startTime;
        // EndTime starts equal to StartTime, so an unfinished run reads as zero-length until the
        // end time is set; DurationMs likewise starts at 0.
        EndTime = startTime;
    }
}

/*
 * Shared platform contracts and limits: cron description kinds, data-scope resolution, pluggable
 * scheduled jobs, and length limits for notices, positions, scheduled jobs and their run history.
 */
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Platform
{
    public enum CronDescriptionKind
    {
        Custom = 0,
        EveryMinute = 1,
        EveryNMinutes = 2,
        DailyAt = 3,
        WeeklyAt = 4,
        MonthlyOnDay = 5
    }

    public interface IDataScopeResolver
    {
        Task<DataScopeInfo> ResolveAsync();
    }

    /// <summary>
    /// Each implementation is identified by Key and reports its outcome as the string that
    /// ExecuteAsync returns.
    /// </summary>
    public interface IScheduledJobExecutor
    {
        string Key { get; }

        string DisplayName { get; }

        string? Description { get; }

        Task<string> ExecuteAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Character limits for a notice's title, body and target key.
    /// </summary>
    public static class NoticeConsts
    {
        public const int TitleMaxLength = 256;
        public const int ContentMaxLength = 8000;
        public const int TargetKeyMaxLength = 128;
    }

    public static class PositionConsts
    {
        public const int CodeMaxLength = 64;
        public const int NameMaxLength = 128;
        public const int RemarkMaxLength = 512;
    }

    public static class ScheduledJobConsts
    {
        public const int NameMaxLength = 128;
        public const int JobKeyMaxLength = 128;
        public const int CronMaxLength = 64;
        public const int DescriptionMaxLength = 512;
        public const int LastResultMaxLength = 1024;
    }

    /// <summary>
    /// Run records keep a longer result field (2000) than a job's last result (1024) and carry a
    /// 30-day retention.
    /// </summary>
    public static class ScheduledJobRunConsts
    {
        public const int JobKeyMaxLength = 128;
        public const int JobNameMaxLength = 128;
        public const int ResultMaxLength = 2000;
        public const int ErrorMaxLength = 2000;
        public const int RetentionDays = 30;
    }
}

/*
 * Platform enums: the data-scope types a user's visibility can take, and what started a scheduled
 * job run.
 */
namespace RenraTia.Platform
{
    /// <summary>Which rows a user may see.</summary>
    public enum DataScopeType
    {
        All = 0,
        Self = 1,
        Department = 2,
        Custom = 3
    }

    /// <summary>What started a scheduled job run.</summary>
    public enum ScheduledJobRunTrigger
    {
        Scheduled = 0,
        Manual = 1
    }
}

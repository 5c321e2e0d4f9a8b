/*
 * Stand-in for Volo.Abp.Timing: the clock. It always gives UTC (DESIGN.md D15).
 */
using System;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Timing;

public interface IClock
{
    DateTime Now { get; }
    DateTimeKind Kind { get; }
    bool SupportsMultipleTimezone { get; }
    DateTime Normalize(DateTime dateTime);
}

/// <summary>
/// The kind is fixed to UTC here; ABP's Clock takes it from AbpClockOptions, whose default is
/// Unspecified.
/// </summary>
public class Clock : IClock, ISingletonDependency
{
    public DateTime Now => DateTime.UtcNow;
    public DateTimeKind Kind => DateTimeKind.Utc;
    public bool SupportsMultipleTimezone => true;

    public DateTime Normalize(DateTime dateTime) => dateTime.Kind switch
    {
        DateTimeKind.Local => dateTime.ToUniversalTime(),
        DateTimeKind.Unspecified => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc),
        _ => dateTime
    };
}

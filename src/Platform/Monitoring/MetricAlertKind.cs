/*
 * The metrics an alert rule can watch. Cpu is the same value as CpuPercent (the seed's name for it).
 */
namespace RenraTia.Platform.Monitoring;

public enum MetricAlertKind
{
    CpuPercent = 0,
    Cpu = CpuPercent,
    WorkingSetMb = 1,
    DbConnections = 2
}

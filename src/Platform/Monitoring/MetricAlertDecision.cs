/*
 * Outcome of checking a metric: no change, raise an alert, or mark a recovery.
 */
namespace RenraTia.Platform.Monitoring
{
    public enum MetricAlertDecision
    {
        None = 0,
        Alert = 1,
        Recover = 2
    }
}

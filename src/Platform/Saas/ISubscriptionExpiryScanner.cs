/*
 * Scans subscriptions for expiry, with "free" as the default fallback edition code and reminder
 * days defaulting to null.
 */
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas
{
    public interface ISubscriptionExpiryScanner
    {
        Task<SubscriptionExpiryScanResult> ScanAsync(string fallbackEditionCode = "free", int[] reminderDays = null);
    }
}

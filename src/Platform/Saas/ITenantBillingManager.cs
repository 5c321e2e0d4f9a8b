/*
 * Creates a subscription order for a tenant, an edition and a number of months. Confirms it with
 * the paid amount and external payment details, and finds a tenant's subscription or returns null.
 */
using System;
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas
{
    public interface ITenantBillingManager
    {
        Task<TenantSubscriptionOrder> CreateOrderAsync(Guid tenantId, Guid editionId, int months, string remark = null);

        Task<TenantSubscriptionOrder> ConfirmPaymentAsync(TenantSubscriptionOrder order, decimal paidAmount, string paymentMethod, string externalOrderNo);

        Task<TenantSubscription?> FindSubscriptionAsync(Guid tenantId);
    }
}

/*
 * Creates an invoice request for a tenant and returns, as a set, the order numbers already
 * occupied for that tenant.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas
{
    public interface IInvoiceManager
    {
        Task<InvoiceRequest> CreateRequestAsync(System.Guid tenantId, InvoiceApplyModel model);

        Task<HashSet<string>> GetOccupiedOrderNosAsync(System.Guid tenantId);
    }
}

/*
 * Repository for publishing houses, filtered by free text, by name and description, and by a
 * sort-value range.
 */
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo
{
    public interface IPublishingHouseRepository : IRepository<PublishingHouse, int>
    {
        /// <summary>
        /// Deletes every publishing house that matches the filters in one call.
        /// </summary>
        Task DeleteAllAsync(
            string? filterText = null,   
            string? name = null,
            string? description = null,
            int? sortMin = null,
            int? sortMax = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a filtered list ordered by sorting and paged by skipCount and maxResultCount.
        /// The defaults return all matches.
        /// </summary>
        Task<List<PublishingHouse>> GetListAsync(
            string? filterText = null,   
            string? name = null,
            string? description = null,
            int? sortMin = null,
            int? sortMax = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Total for the same filters, to pair with a paged list.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText = null,   
            string? name = null,
            string? description = null,
            int? sortMin = null,
            int? sortMax = null, CancellationToken cancellationToken = default);
    }
}

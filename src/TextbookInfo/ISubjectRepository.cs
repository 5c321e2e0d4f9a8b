/*
 * Repository for subjects, filtered by free text and by title.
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
    public interface ISubjectRepository : IRepository<Subject, int>
    {
        /// <summary>
        /// Removes every subject that matches the filters in one call.
        /// </summary>
        Task DeleteAllAsync(
            string? filterText = null,   
            string? title = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a paged, sorted list. With the defaults of 0 and int.MaxValue, every match is
        /// returned.
        /// </summary>
        Task<List<Subject>> GetListAsync(
            string? filterText = null,   
            string? title = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Count for the same filters, used as the total for paging.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText = null,   
            string? title = null, CancellationToken cancellationToken = default);
    }
}

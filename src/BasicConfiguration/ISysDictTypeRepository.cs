/*
 * Repository for dictionary types, the parents of dictionary data items. Delete, list and count
 * share one set of optional filters on name, type code, status, type, remark and custom SQL text,
 * plus a parentId range.
 */
using Volo.Abp.Domain;
using Volo.Abp.Domain.Repositories;
using System.Linq.Dynamic.Core;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Entities;
using RenraTia.BasicConfiguration;

namespace RenraTia.BasicConfiguration
{
    public interface ISysDictTypeRepository : IRepository<SysDictType, int>
    {
        /// <summary>
        /// Deletes every type that matches the filters in one call.
        /// </summary>
        Task DeleteAllAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            string? dictName = null,
            string? dictType = null,
            string? status = null,
            string? type = null,
            string? remark = null,
            string? customSql = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns a filtered list, sorted and paged by skipCount and maxResultCount. The defaults
        /// return every match from the start.
        /// </summary>
        Task<List<SysDictType>> GetListAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            string? dictName = null,
            string? dictType = null,
            string? status = null,
            string? type = null,
            string? remark = null,
            string? customSql = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Total for the same filters with no paging, to pair with GetListAsync.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            string? dictName = null,
            string? dictType = null,
            string? status = null,
            string? type = null,
            string? remark = null,
            string? customSql = null,
            CancellationToken cancellationToken = default);
    }
}

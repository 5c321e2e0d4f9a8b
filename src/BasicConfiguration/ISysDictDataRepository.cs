/*
 * Repository for dictionary data items, each linked to a dictionary type through sysDictTypeId.
 * GetListWithNavigationPropertiesAsync and GetCountAsync take the same optional filters, so a page
 * and its total can be built from one set of arguments. The navigation variants return each item
 * together with its related records.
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
    public interface ISysDictDataRepository : IRepository<SysDictData, int>
    {
        /// <summary>
        /// Removes every item that matches the filters in one call instead of by id. filterText is
        /// a free-text filter next to the per-field ones. The Min/Max pairs bound parentId and
        /// dictSort.
        /// </summary>
        Task DeleteAllAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            int? dictSortMin = null,
            int? dictSortMax = null,
            string? dictLabel = null,
            string? dictValue = null,
            string? dictType = null,
            string? cssClass = null,
            string? listClass = null,
            string? isDefault = null,
            string? status = null,
            string? remark = null,
            string? langKey = null,
            int? sysDictTypeId = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Loads one item by its int id together with its navigation properties.
        /// </summary>
        Task<SysDictDataWithNavigationProperties> GetWithNavigationPropertiesAsync(
            int id,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns matching items with navigation properties, ordered by the sorting string and
        /// paged by skipCount and maxResultCount. The defaults of 0 and int.MaxValue ask for every
        /// match from the first. For example, skipCount 20 with maxResultCount 10 gives the third
        /// page of ten.
        /// </summary>
        Task<List<SysDictDataWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            int? dictSortMin = null,
            int? dictSortMax = null,
            string? dictLabel = null,
            string? dictValue = null,
            string? dictType = null,
            string? cssClass = null,
            string? listClass = null,
            string? isDefault = null,
            string? status = null,
            string? remark = null,
            string? langKey = null,
            int? sysDictTypeId = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns plain SysDictData entities with filtering and paging, for callers that need no
        /// related records.
        /// </summary>
        Task<List<SysDictData>> GetListAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            int? dictSortMin = null,
            int? dictSortMax = null,
            string? dictLabel = null,
            string? dictValue = null,
            string? dictType = null,
            string? cssClass = null,
            string? listClass = null,
            string? isDefault = null,
            string? status = null,
            string? remark = null,
            string? langKey = null,
            string? sorting = null,
            int maxResultCount = int.MaxValue,
            int skipCount = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Counts matches for the filters with no paging, giving the total that goes with a paged
        /// list.
        /// </summary>
        Task<long> GetCountAsync(
            string? filterText = null,
            int? parentIdMin = null,
            int? parentIdMax = null,
            int? dictSortMin = null,
            int? dictSortMax = null,
            string? dictLabel = null,
            string? dictValue = null,
            string? dictType = null,
            string? cssClass = null,
            string? listClass = null,
            string? isDefault = null,
            string? status = null,
            string? remark = null,
            string? langKey = null,
            int? sysDictTypeId = null,
            CancellationToken cancellationToken = default);
    }
}

/*
 * Declares the unit queries and bulk delete, with units filtered by text fields, publication state
 * and the ids of a volume, textbook and subject. There are two filter sets. The full set is shared
 * by delete, count and the navigation-property list. A narrower paged set adds publishing house
 * and is shared by GetPagedListWithNavigationPropertiesAsync and GetPagedCountAsync.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

public interface IUnitRepository : IRepository<Unit, int>
{
    /// <summary>
    /// Shares its filter parameters, in the same order, with GetCountAsync and
    /// GetListWithNavigationPropertiesAsync.
    /// </summary>
    Task DeleteAllAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? title = null,
        string? description = null,
        bool? published = null,
        int? volumeId = null,
        int? textbookId = null,
        int? subjectId = null,
        CancellationToken cancellationToken = default);

    Task<UnitWithNavigationProperties> GetWithNavigationPropertiesAsync(
        int id,
        CancellationToken cancellationToken = default
    );

    Task<List<UnitWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? title = null,
        string? description = null,
        bool? published = null,
        int? volumeId = null,
        int? textbookId = null,
        int? subjectId = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters only on the unit's own fields, and does not accept volume, textbook or subject ids.
    /// </summary>
    Task<List<Unit>> GetListAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? title = null,
        string? description = null,
        bool? published = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? title = null,
        string? description = null,
        bool? published = null,
        int? volumeId = null,
        int? textbookId = null,
        int? subjectId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Can narrow by publishingHouseId, but not by shortName, title, description or published. Its
    /// positional order puts subjectId before textbookId and volumeId, the reverse of the other
    /// methods, so pass these by name.
    /// </summary>
    Task<List<UnitWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(
        string? filterText = null,
        string? name = null,
        int? subjectId = null,
        int? textbookId = null,
        int? volumeId = null,
        int? publishingHouseId = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Count counterpart of GetPagedListWithNavigationPropertiesAsync, with the same filters in the
    /// same order, used for page totals. For example, 45 matches at 20 per page make three pages.
    /// </summary>
    Task<long> GetPagedCountAsync(
        string? filterText = null,
        string? name = null,
        int? subjectId = null,
        int? textbookId = null,
        int? volumeId = null,
        int? publishingHouseId = null,
        CancellationToken cancellationToken = default);
}

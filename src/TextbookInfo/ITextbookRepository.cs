/*
 * Declares the textbook queries and bulk delete on top of the ABP repository, which already
 * supplies int-keyed single-record operations. Every filter is an optional nullable parameter, so
 * callers name only the ones they need. Stage and standard year come as min/max pairs, and subject
 * and publishing house are given by id. The list methods page with skipCount and maxResultCount.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

public interface ITextbookRepository : IRepository<Textbook, int>
{
    /// <summary>
    /// Takes the same filter parameters, in the same order, as GetCountAsync and
    /// GetListWithNavigationPropertiesAsync.
    /// </summary>
    Task DeleteAllAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? stageIdMin = null,
        int? stageIdMax = null,
        int? standardYearMin = null,
        int? standardYearMax = null,
        int? subjectId = null,
        int? publishingHouseId = null,
        CancellationToken cancellationToken = default);

    Task<TextbookWithNavigationProperties> GetWithNavigationPropertiesAsync(
        int id,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Paging example: the third page of 20 rows is skipCount 40 and maxResultCount 20. Leaving
    /// maxResultCount at int.MaxValue and skipCount at 0 places no practical cap on the rows
    /// returned.
    /// </summary>
    Task<List<TextbookWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? stageIdMin = null,
        int? stageIdMax = null,
        int? standardYearMin = null,
        int? standardYearMax = null,
        int? subjectId = null,
        int? publishingHouseId = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Has no subjectId or publishingHouseId filter, so its filter set is narrower than the one
    /// GetCountAsync accepts.
    /// </summary>
    Task<List<Textbook>> GetListAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? stageIdMin = null,
        int? stageIdMax = null,
        int? standardYearMin = null,
        int? standardYearMax = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    Task<long> GetCountAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? stageIdMin = null,
        int? stageIdMax = null,
        int? standardYearMin = null,
        int? standardYearMax = null,
        int? subjectId = null,
        int? publishingHouseId = null,
        CancellationToken cancellationToken = default);
}

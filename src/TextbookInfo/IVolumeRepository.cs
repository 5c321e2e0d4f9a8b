/*
 * Declares the volume queries and bulk delete, with volumes filtered by text fields, publication
 * state, grade and term number ranges, and parent textbook and subject ids. As with units, there
 * are two filter sets. The full set is shared by delete, count and the navigation-property list. A
 * narrower paged set adds publishing house and pairs GetPagedListWithNavigationPropertiesAsync
 * with GetPagedCountAsync. Every list pages with skipCount and maxResultCount.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

public interface IVolumeRepository : IRepository<Volume, int>
{
    /// <summary>
    /// Each bound of the grade and term ranges is its own nullable argument, so one end can be
    /// given without the other.
    /// </summary>
    Task DeleteAllAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? gradeNoMin = null,
        int? gradeNoMax = null,
        int? termNoMin = null,
        int? termNoMax = null,
        int? textbookId = null,
        int? subjectId = null,
        CancellationToken cancellationToken = default);

    Task<VolumeWithNavigationProperties> GetWithNavigationPropertiesAsync(
        int id,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Takes the same filters as GetCountAsync and DeleteAllAsync, plus sorting and paging.
    /// </summary>
    Task<List<VolumeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? gradeNoMin = null,
        int? gradeNoMax = null,
        int? termNoMin = null,
        int? termNoMax = null,
        int? textbookId = null,
        int? subjectId = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts only the volume's own fields and ranges, without textbookId or subjectId, so its
    /// filter set is narrower than GetCountAsync's.
    /// </summary>
    Task<List<Volume>> GetListAsync(
        string? filterText = null,
        string? name = null,
        string? shortName = null,
        string? description = null,
        bool? published = null,
        int? gradeNoMin = null,
        int? gradeNoMax = null,
        int? termNoMin = null,
        int? termNoMax = null,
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
        int? gradeNoMin = null,
        int? gradeNoMax = null,
        int? termNoMin = null,
        int? termNoMax = null,
        int? textbookId = null,
        int? subjectId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Filters by publishingHouseId and drops shortName, description, published and the grade and
    /// term ranges. subjectId comes before textbookId here, so name the arguments when calling.
    /// </summary>
    Task<List<VolumeWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(
        string? filterText = null,
        string? name = null,
        int? subjectId = null,
        int? textbookId = null,
        int? publishingHouseId = null,
        string? sorting = null,
        int maxResultCount = int.MaxValue,
        int skipCount = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes exactly the filters of GetPagedListWithNavigationPropertiesAsync, giving the total
    /// behind one page of it.
    /// </summary>
    Task<long> GetPagedCountAsync(
        string? filterText = null,
        string? name = null,
        int? subjectId = null,
        int? textbookId = null,
        int? publishingHouseId = null,
        CancellationToken cancellationToken = default);
}

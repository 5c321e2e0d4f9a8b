/*
 * IVolumeRepository over the in-memory store: the filtered delete, list and count, the volume
 * with its textbook and subject, and the paged navigation list that also filters by the
 * textbook's publishing house.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Serves volume queries from the in-memory store. Filter is the predicate shared by the delete,
/// the plain list, the count and the navigation lists. WithNavigationPropertiesAsync pairs each
/// matched volume with its Textbook and, when SubjectId is set, its Subject. PagedFilterAsync adds
/// the publishing-house test on the joined textbook and backs both the paged list and the paged
/// count, so the two agree.
/// </summary>
[ExposeServices(typeof(IVolumeRepository))]
public class VolumeRepository : InMemoryRepository<Volume, int>, IVolumeRepository, ITransientDependency
{
    /// <summary>
    /// These are members of VolumeWithNavigationProperties. Id after Sort gives volumes with equal
    /// Sort a fixed order across pages.
    /// </summary>
    private const string DefaultNavigationSorting = "Volume.Sort, Volume.Id";

    public VolumeRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null,
        int? termNoMin = null, int? termNoMax = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default)
    {
        // The matches are listed before deleting, so DeleteAsync never runs inside the filter's
        // enumeration of the store.
        foreach (var volume in Filter(filterText, name, shortName, description, published, gradeNoMin, gradeNoMax,
                     termNoMin, termNoMax, textbookId, subjectId).ToList())
        {
            await DeleteAsync(volume, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// The one fetched volume is joined through a one-element array, and Single takes the one row
    /// the join returns.
    /// </summary>
    public virtual async Task<VolumeWithNavigationProperties> GetWithNavigationPropertiesAsync(int id,
        CancellationToken cancellationToken = default) =>
        (await WithNavigationPropertiesAsync(new[] { await GetAsync(id, cancellationToken: cancellationToken) })).Single();

    public virtual async Task<List<VolumeWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null, int? termNoMin = null,
        int? termNoMax = null, int? textbookId = null, int? subjectId = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // All matching volumes are joined before paging, so each call reads the whole textbook and
        // subject lists.
        var rows = await WithNavigationPropertiesAsync(Filter(filterText, name, shortName, description, published,
            gradeNoMin, gradeNoMax, termNoMin, termNoMax, textbookId, subjectId));
        return TextbookInfoQuery.Page(rows, sorting, DefaultNavigationSorting, maxResultCount, skipCount);
    }

    /// <summary>
    /// This list takes no textbook or subject id and passes null for both, so it agrees with
    /// GetCountAsync only when those ids are left null there. Its default "Sort, Id" names Volume's
    /// own properties.
    /// </summary>
    public virtual Task<List<Volume>> GetListAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? description = null, bool? published = null, int? gradeNoMin = null,
        int? gradeNoMax = null, int? termNoMin = null, int? termNoMax = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default) =>
        Task.FromResult(TextbookInfoQuery.Page(Filter(filterText, name, shortName, description, published, gradeNoMin,
            gradeNoMax, termNoMin, termNoMax, null, null), sorting, "Sort, Id", maxResultCount, skipCount));

    public virtual Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? gradeNoMin = null, int? gradeNoMax = null,
        int? termNoMin = null, int? termNoMax = null, int? textbookId = null, int? subjectId = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Filter(filterText, name, shortName, description, published, gradeNoMin, gradeNoMax, termNoMin,
            termNoMax, textbookId, subjectId).LongCount());

    /// <summary>
    /// Example: subjectId 4 with publishingHouseId 2 keeps the volumes that have SubjectId 4 and
    /// whose joined textbook has PublishingHouseId 2. They are sorted by Volume.Sort and Volume.Id
    /// before skipCount and maxResultCount apply.
    /// </summary>
    public virtual async Task<List<VolumeWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(
        string? filterText = null, string? name = null, int? subjectId = null, int? textbookId = null,
        int? publishingHouseId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default) =>
        TextbookInfoQuery.Page(await PagedFilterAsync(filterText, name, subjectId, textbookId, publishingHouseId),
            sorting, DefaultNavigationSorting, maxResultCount, skipCount);

    /// <summary>
    /// Uses the same PagedFilterAsync as the paged list, so the count is the total behind its
    /// pages.
    /// </summary>
    public virtual async Task<long> GetPagedCountAsync(string? filterText = null, string? name = null,
        int? subjectId = null, int? textbookId = null, int? publishingHouseId = null,
        CancellationToken cancellationToken = default) =>
        (await PagedFilterAsync(filterText, name, subjectId, textbookId, publishingHouseId)).LongCount();

    /// <summary>
    /// A null or blank argument adds no test. The grade and term bounds are inclusive: gradeNoMin 3
    /// with gradeNoMax 3 keeps only grade 3, and a row whose value is null fails any bound that is
    /// given. A given subjectId never matches a volume with no SubjectId, because the lifted
    /// comparison with null is false.
    /// </summary>
    protected virtual IEnumerable<Volume> Filter(string? filterText, string? name, string? shortName,
        string? description, bool? published, int? gradeNoMin, int? gradeNoMax, int? termNoMin, int? termNoMax,
        int? textbookId, int? subjectId) =>
        Filtered().Where(x =>
            TextbookInfoQuery.HasText(filterText, x.Name, x.ShortName, x.Description) &&
            TextbookInfoQuery.Has(x.Name, name) &&
            TextbookInfoQuery.Has(x.ShortName, shortName) &&
            TextbookInfoQuery.Has(x.Description, description) &&
            (published == null || x.Published == published) &&
            TextbookInfoQuery.InRange(x.GradeNo, gradeNoMin, gradeNoMax) &&
            TextbookInfoQuery.InRange(x.TermNo, termNoMin, termNoMax) &&
            (textbookId == null || x.TextbookId == textbookId) &&
            (subjectId == null || x.SubjectId == subjectId));

    /// <summary>
    /// Only filterText, name and the two ids reach Filter; the other arguments go in as null. The
    /// publishing house lives on the textbook, so it is tested after the join. When
    /// publishingHouseId is given, a volume whose textbook is missing is dropped.
    /// </summary>
    protected virtual async Task<List<VolumeWithNavigationProperties>> PagedFilterAsync(string? filterText,
        string? name, int? subjectId, int? textbookId, int? publishingHouseId) =>
        (await WithNavigationPropertiesAsync(Filter(filterText, name, null, null, null, null, null, null, null,
            textbookId, subjectId)))
        .Where(x => publishingHouseId == null || x.Textbook?.PublishingHouseId == publishingHouseId)
        .ToList();

    /// <summary>Joins each volume with its textbook and subject (null when missing or not set).</summary>
    protected virtual async Task<List<VolumeWithNavigationProperties>> WithNavigationPropertiesAsync(IEnumerable<Volume> volumes)
    {
        // The whole textbook and subject lists are loaded once per call and keyed by Id.
        // ToDictionary throws on a repeated Id.
        var textbooks = (await ServiceProvider.GetRequiredService<IRepository<Textbook, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        var subjects = (await ServiceProvider.GetRequiredService<IRepository<Subject, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        // SubjectId is optional here, so a volume without one gets a null Subject with no lookup.
        // A TextbookId with no loaded row also gives null.
        return volumes.Select(x => new VolumeWithNavigationProperties
        {
            Volume = x,
            Textbook = textbooks.GetValueOrDefault(x.TextbookId),
            Subject = x.SubjectId.HasValue ? subjects.GetValueOrDefault(x.SubjectId.Value) : null
        }).ToList();
    }
}

/*
 * IUnitRepository over the in-memory store: the filtered delete, list and count, the unit with its
 * volume, textbook and subject, and the paged navigation list that also filters by the textbook's
 * publishing house.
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
/// Serves unit queries from the in-memory store. Filter is the predicate shared by the delete, the
/// plain list, the count and both navigation lists. WithNavigationPropertiesAsync pairs each
/// matched unit with its Volume, Textbook and Subject. PagedFilterAsync adds the one test that
/// needs the join, the textbook's publishing house, and it backs both the paged list and the paged
/// count, so the two agree. Paging comes after filtering, and for joined rows after joining, all in
/// memory.
/// </summary>
[ExposeServices(typeof(IUnitRepository))]
public class UnitRepository : InMemoryRepository<Unit, int>, IUnitRepository, ITransientDependency
{
    /// <summary>
    /// The default names members of UnitWithNavigationProperties, so it fits only lists of joined
    /// rows; the plain list sorts Unit itself by "Sort, Id". Id after Sort keeps ties in a fixed
    /// order across pages.
    /// </summary>
    private const string DefaultNavigationSorting = "Unit.Sort, Unit.Id";

    public UnitRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? title = null, string? description = null, bool? published = null, int? volumeId = null,
        int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default)
    {
        // The matches are listed before any delete, so no DeleteAsync runs while the lazy filter
        // is still enumerating the store.
        foreach (var unit in Filter(filterText, name, shortName, title, description, published, volumeId, textbookId,
                     subjectId).ToList())
        {
            await DeleteAsync(unit, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// GetAsync fetches the unit, and wrapping it in a one-element array reuses the join. Single
    /// then takes its one result.
    /// </summary>
    public virtual async Task<UnitWithNavigationProperties> GetWithNavigationPropertiesAsync(int id,
        CancellationToken cancellationToken = default) =>
        (await WithNavigationPropertiesAsync(new[] { await GetAsync(id, cancellationToken: cancellationToken) })).Single();

    public virtual async Task<List<UnitWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null, string? name = null, string? shortName = null, string? title = null,
        string? description = null, bool? published = null, int? volumeId = null, int? textbookId = null,
        int? subjectId = null, string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default)
    {
        // Every filtered unit is joined before Page skips and takes, so the volume, textbook and
        // subject lists are read in full even for a small page.
        var rows = await WithNavigationPropertiesAsync(Filter(filterText, name, shortName, title, description,
            published, volumeId, textbookId, subjectId));
        return TextbookInfoQuery.Page(rows, sorting, DefaultNavigationSorting, maxResultCount, skipCount);
    }

    /// <summary>
    /// This list takes no volume, textbook or subject ids and passes null for them, while
    /// GetCountAsync below accepts them. The two therefore describe the same rows only when those
    /// ids are left null in the count.
    /// </summary>
    public virtual Task<List<Unit>> GetListAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? title = null, string? description = null, bool? published = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(TextbookInfoQuery.Page(Filter(filterText, name, shortName, title, description, published,
            null, null, null), sorting, "Sort, Id", maxResultCount, skipCount));

    public virtual Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? title = null, string? description = null, bool? published = null, int? volumeId = null,
        int? textbookId = null, int? subjectId = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filter(filterText, name, shortName, title, description, published, volumeId, textbookId,
            subjectId).LongCount());

    /// <summary>
    /// Example: publishingHouseId 3 with skipCount 0 and maxResultCount 10 keeps the joined units
    /// whose textbook has PublishingHouseId 3. It sorts them by Unit.Sort, then Unit.Id, and
    /// returns the first ten.
    /// </summary>
    public virtual async Task<List<UnitWithNavigationProperties>> GetPagedListWithNavigationPropertiesAsync(
        string? filterText = null, string? name = null, int? subjectId = null, int? textbookId = null,
        int? volumeId = null, int? publishingHouseId = null, string? sorting = null, int maxResultCount = int.MaxValue,
        int skipCount = 0, CancellationToken cancellationToken = default) =>
        TextbookInfoQuery.Page(await PagedFilterAsync(filterText, name, subjectId, textbookId, volumeId, publishingHouseId),
            sorting, DefaultNavigationSorting, maxResultCount, skipCount);

    /// <summary>
    /// Counts the same rows that PagedFilterAsync gives the paged list, so the total and the pages
    /// agree for identical arguments. It still joins every matched unit to get that count.
    /// </summary>
    public virtual async Task<long> GetPagedCountAsync(string? filterText = null, string? name = null,
        int? subjectId = null, int? textbookId = null, int? volumeId = null, int? publishingHouseId = null,
        CancellationToken cancellationToken = default) =>
        (await PagedFilterAsync(filterText, name, subjectId, textbookId, volumeId, publishingHouseId)).LongCount();

    /// <summary>
    /// A null or blank argument imposes no test. filterText is searched in Name, ShortName, Title
    /// and Description, ordinal and case-sensitive, so "unit" does not match "Unit 1". When given,
    /// published, volumeId, textbookId and subjectId must each equal the row's value.
    /// </summary>
    protected virtual IEnumerable<Unit> Filter(string? filterText, string? name, string? shortName, string? title,
        string? description, bool? published, int? volumeId, int? textbookId, int? subjectId) =>
        Filtered().Where(x =>
            TextbookInfoQuery.HasText(filterText, x.Name, x.ShortName, x.Title, x.Description) &&
            TextbookInfoQuery.Has(x.Name, name) &&
            TextbookInfoQuery.Has(x.ShortName, shortName) &&
            TextbookInfoQuery.Has(x.Title, title) &&
            TextbookInfoQuery.Has(x.Description, description) &&
            (published == null || x.Published == published) &&
            (volumeId == null || x.VolumeId == volumeId) &&
            (textbookId == null || x.TextbookId == textbookId) &&
            (subjectId == null || x.SubjectId == subjectId));

    /// <summary>
    /// Filter cannot test the publishing house, because a unit holds only a TextbookId, so the test
    /// runs on the joined Textbook. When publishingHouseId is given, a unit whose textbook is
    /// missing has null there and is dropped. Only filterText, name and the three ids reach Filter.
    /// </summary>
    protected virtual async Task<List<UnitWithNavigationProperties>> PagedFilterAsync(string? filterText,
        string? name, int? subjectId, int? textbookId, int? volumeId, int? publishingHouseId) =>
        (await WithNavigationPropertiesAsync(Filter(filterText, name, null, null, null, null, volumeId, textbookId,
            subjectId)))
        .Where(x => publishingHouseId == null || x.Textbook?.PublishingHouseId == publishingHouseId)
        .ToList();

    /// <summary>Joins each unit with its volume, textbook and subject (null when missing).</summary>
    protected virtual async Task<List<UnitWithNavigationProperties>> WithNavigationPropertiesAsync(IEnumerable<Unit> units)
    {
        // The three full lists are loaded once per call into Id-keyed dictionaries, which keeps
        // the lookup for each unit cheap. A repeated Id makes ToDictionary throw.
        var volumes = (await ServiceProvider.GetRequiredService<IRepository<Volume, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        var textbooks = (await ServiceProvider.GetRequiredService<IRepository<Textbook, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        var subjects = (await ServiceProvider.GetRequiredService<IRepository<Subject, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        // A missing volume, textbook or subject row gives a null member rather than removing the
        // unit.
        return units.Select(x => new UnitWithNavigationProperties
        {
            Unit = x,
            Volume = volumes.GetValueOrDefault(x.VolumeId),
            Textbook = textbooks.GetValueOrDefault(x.TextbookId),
            Subject = subjects.GetValueOrDefault(x.SubjectId)
        }).ToList();
    }
}

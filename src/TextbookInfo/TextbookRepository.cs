/*
 * ITextbookRepository over the in-memory store: the filtered delete, list and count, and the
 * textbook with its subject and publishing house.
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
/// Serves textbook queries from the in-memory store. Filter is the single predicate behind the
/// delete, the plain list, the count and the navigation list. The navigation methods pass its rows
/// to WithNavigationPropertiesAsync, which pairs each textbook with its Subject and
/// PublishingHouse, and only then page the joined rows. The plain list takes no subject or
/// publishing-house ids and passes null for both, while the count does take them.
/// </summary>
[ExposeServices(typeof(ITextbookRepository))]
public class TextbookRepository : InMemoryRepository<Textbook, int>, ITextbookRepository, ITransientDependency
{
    public TextbookRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? stageIdMin = null, int? stageIdMax = null,
        int? standardYearMin = null, int? standardYearMax = null, int? subjectId = null,
        int? publishingHouseId = null, CancellationToken cancellationToken = default)
    {
        // The matches are copied to a list first, so each DeleteAsync runs after the filter has
        // finished walking the store.
        foreach (var textbook in Filter(filterText, name, shortName, description, published, stageIdMin, stageIdMax,
                     standardYearMin, standardYearMax, subjectId, publishingHouseId).ToList())
        {
            await DeleteAsync(textbook, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// GetAsync loads the one textbook, and the one-element array lets the join method serve it.
    /// Single holds because the join yields exactly one row per input.
    /// </summary>
    public virtual async Task<TextbookWithNavigationProperties> GetWithNavigationPropertiesAsync(int id,
        CancellationToken cancellationToken = default) =>
        (await WithNavigationPropertiesAsync(new[] { await GetAsync(id, cancellationToken: cancellationToken) })).Single();

    public virtual async Task<List<TextbookWithNavigationProperties>> GetListWithNavigationPropertiesAsync(
        string? filterText = null, string? name = null, string? shortName = null, string? description = null,
        bool? published = null, int? stageIdMin = null, int? stageIdMax = null, int? standardYearMin = null,
        int? standardYearMax = null, int? subjectId = null, int? publishingHouseId = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default)
    {
        // The join runs on every filtered row before paging, so Skip and Take cut the joined list
        // in memory, and a small page still costs a full join.
        var rows = await WithNavigationPropertiesAsync(Filter(filterText, name, shortName, description, published,
            stageIdMin, stageIdMax, standardYearMin, standardYearMax, subjectId, publishingHouseId));
        // Sorting strings here name members of TextbookWithNavigationProperties, such as
        // "Textbook.Name desc". The default orders by Sort and then Id, so rows with equal Sort
        // keep a fixed order from page to page.
        return TextbookInfoQuery.Page(rows, sorting, "Textbook.Sort, Textbook.Id", maxResultCount, skipCount);
    }

    /// <summary>
    /// This list sorts bare Textbook rows, so sorting names the entity's own properties, such as
    /// "Sort desc". Its Filter call passes null for the subject and publishing-house ids, which it
    /// does not accept.
    /// </summary>
    public virtual Task<List<Textbook>> GetListAsync(string? filterText = null, string? name = null,
        string? shortName = null, string? description = null, bool? published = null, int? stageIdMin = null,
        int? stageIdMax = null, int? standardYearMin = null, int? standardYearMax = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default) =>
        Task.FromResult(TextbookInfoQuery.Page(Filter(filterText, name, shortName, description, published, stageIdMin,
            stageIdMax, standardYearMin, standardYearMax, null, null), sorting, "Sort, Id", maxResultCount, skipCount));

    public virtual Task<long> GetCountAsync(string? filterText = null, string? name = null, string? shortName = null,
        string? description = null, bool? published = null, int? stageIdMin = null, int? stageIdMax = null,
        int? standardYearMin = null, int? standardYearMax = null, int? subjectId = null,
        int? publishingHouseId = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filter(filterText, name, shortName, description, published, stageIdMin, stageIdMax,
            standardYearMin, standardYearMax, subjectId, publishingHouseId).LongCount());

    /// <summary>
    /// A null or blank argument adds no test, so each argument that is given narrows the result.
    /// filterText is looked for in Name, ShortName, Description and ActualId, ordinal and
    /// case-sensitive. The stage and standard-year bounds are inclusive, and a row whose value is
    /// null fails any bound that is given.
    /// </summary>
    protected virtual IEnumerable<Textbook> Filter(string? filterText, string? name, string? shortName,
        string? description, bool? published, int? stageIdMin, int? stageIdMax, int? standardYearMin,
        int? standardYearMax, int? subjectId, int? publishingHouseId) =>
        Filtered().Where(x =>
            TextbookInfoQuery.HasText(filterText, x.Name, x.ShortName, x.Description, x.ActualId) &&
            TextbookInfoQuery.Has(x.Name, name) &&
            TextbookInfoQuery.Has(x.ShortName, shortName) &&
            TextbookInfoQuery.Has(x.Description, description) &&
            (published == null || x.Published == published) &&
            TextbookInfoQuery.InRange(x.StageId, stageIdMin, stageIdMax) &&
            TextbookInfoQuery.InRange(x.StandardYear, standardYearMin, standardYearMax) &&
            (subjectId == null || x.SubjectId == subjectId) &&
            (publishingHouseId == null || x.PublishingHouseId == publishingHouseId));

    /// <summary>Joins each textbook with its subject and publishing house (null when missing).</summary>
    protected virtual async Task<List<TextbookWithNavigationProperties>> WithNavigationPropertiesAsync(IEnumerable<Textbook> textbooks)
    {
        // Each call loads every subject and every publishing house into dictionaries keyed by Id,
        // however few textbooks are joined. ToDictionary throws if two rows share an Id.
        var subjects = (await ServiceProvider.GetRequiredService<IRepository<Subject, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        var publishingHouses = (await ServiceProvider.GetRequiredService<IRepository<PublishingHouse, int>>().GetListAsync())
            .ToDictionary(x => x.Id);
        // A textbook whose SubjectId or PublishingHouseId has no loaded row gets null on that side
        // instead of being dropped.
        return textbooks.Select(x => new TextbookWithNavigationProperties
        {
            Textbook = x,
            Subject = subjects.GetValueOrDefault(x.SubjectId),
            PublishingHouse = publishingHouses.GetValueOrDefault(x.PublishingHouseId)
        }).ToList();
    }
}

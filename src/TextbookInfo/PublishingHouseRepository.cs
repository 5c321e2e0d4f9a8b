/*
 * IPublishingHouseRepository over the in-memory store: the filtered delete, list and count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.TextbookInfo;

/// <summary>
/// Serves publishing-house queries from the in-memory store. One Filter predicate, built from the
/// TextbookInfoQuery tests, feeds the bulk delete, the paged list and the count, so all three see
/// the same rows for the same arguments. Each test passes when its argument is null or blank, so a
/// call with no arguments selects every row Filtered() yields.
/// </summary>
[ExposeServices(typeof(IPublishingHouseRepository))]
public class PublishingHouseRepository : InMemoryRepository<PublishingHouse, int>, IPublishingHouseRepository, ITransientDependency
{
    public PublishingHouseRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task DeleteAllAsync(string? filterText = null, string? name = null, string? description = null,
        int? sortMin = null, int? sortMax = null, CancellationToken cancellationToken = default)
    {
        // The matches are copied to a list before any delete, so no removal happens while the lazy
        // filter is still walking the store. Each row then goes through DeleteAsync on its own.
        foreach (var publishingHouse in Filter(filterText, name, description, sortMin, sortMax).ToList())
        {
            await DeleteAsync(publishingHouse, cancellationToken: cancellationToken);
        }
    }

    public virtual Task<List<PublishingHouse>> GetListAsync(string? filterText = null, string? name = null,
        string? description = null, int? sortMin = null, int? sortMax = null, string? sorting = null,
        int maxResultCount = int.MaxValue, int skipCount = 0, CancellationToken cancellationToken = default) =>
        Task.FromResult(TextbookInfoQuery.Page(Filter(filterText, name, description, sortMin, sortMax),
            sorting, "Sort, Id", maxResultCount, skipCount));

    public virtual Task<long> GetCountAsync(string? filterText = null, string? name = null, string? description = null,
        int? sortMin = null, int? sortMax = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filter(filterText, name, description, sortMin, sortMax).LongCount());

    /// <summary>
    /// Text tests use ordinal, case-sensitive Contains, so filterText "Press" matches a Name or
    /// Description containing "Press" but not "press". Sort bounds are inclusive: sortMin 2 with
    /// sortMax 5 keeps Sort 5 and drops Sort 6.
    /// </summary>
    protected virtual IEnumerable<PublishingHouse> Filter(string? filterText, string? name, string? description,
        int? sortMin, int? sortMax) =>
        Filtered().Where(x =>
            TextbookInfoQuery.HasText(filterText, x.Name, x.Description) &&
            TextbookInfoQuery.Has(x.Name, name) &&
            TextbookInfoQuery.Has(x.Description, description) &&
            TextbookInfoQuery.InRange(x.Sort, sortMin, sortMax));
}

/*
 * ISubjectRepository over the in-memory store: the filtered delete, list and count.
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
/// Serves subject queries from the in-memory store through one Filter predicate. The bulk delete,
/// the paged list and the count all use it, so they agree on which rows match for the same
/// filterText and title.
/// </summary>
[ExposeServices(typeof(ISubjectRepository))]
public class SubjectRepository : InMemoryRepository<Subject, int>, ISubjectRepository, ITransientDependency
{
    public SubjectRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual async Task DeleteAllAsync(string? filterText = null, string? title = null,
        CancellationToken cancellationToken = default)
    {
        // Listing the matches first keeps the deletions out of the lazy enumeration of the store.
        foreach (var subject in Filter(filterText, title).ToList())
        {
            await DeleteAsync(subject, cancellationToken: cancellationToken);
        }
    }

    /// <summary>
    /// With no sorting, rows come back in Id order. skipCount is applied before maxResultCount, so
    /// skip 10 with max 5 gives the 11th to 15th rows.
    /// </summary>
    public virtual Task<List<Subject>> GetListAsync(string? filterText = null, string? title = null,
        string? sorting = null, int maxResultCount = int.MaxValue, int skipCount = 0,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(TextbookInfoQuery.Page(Filter(filterText, title), sorting, "Id", maxResultCount, skipCount));

    public virtual Task<long> GetCountAsync(string? filterText = null, string? title = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(Filter(filterText, title).LongCount());

    protected virtual IEnumerable<Subject> Filter(string? filterText, string? title) =>
        Filtered().Where(x =>
            TextbookInfoQuery.HasText(filterText, x.Title, x.Description) &&
            TextbookInfoQuery.Has(x.Title, title));
}

/*
 * Stand-in for Volo.Abp.OpenIddict.Domain's scopes: the OpenIddictScope record (resources kept as a
 * JSON string array), its repository, and an implementation of OpenIddict.Abstractions'
 * IOpenIddictScopeManager over it. The members the seeding reaches (creating a scope, finding one)
 * work; the others throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OpenIddict.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Volo.Abp.OpenIddict.Scopes;

public class OpenIddictScope : FullAuditedAggregateRoot<Guid>
{
    public virtual string Name { get; set; }
    public virtual string? DisplayName { get; set; }
    public virtual string? Description { get; set; }
    /// <summary>JSON string array.</summary>
    public virtual string? Resources { get; set; }

    protected OpenIddictScope()
    {
    }

    public OpenIddictScope(Guid id, string name) : base(id)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }
}

public interface IOpenIddictScopeRepository : IRepository<OpenIddictScope, Guid>
{
    Task<OpenIddictScope?> FindByNameAsync(string name, CancellationToken cancellationToken = default);
}

public class OpenIddictScopeRepository : InMemoryRepository<OpenIddictScope, Guid>, IOpenIddictScopeRepository
{
    public OpenIddictScopeRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual Task<OpenIddictScope?> FindByNameAsync(string name, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filtered().FirstOrDefault(x => x.Name == name));
}

public class AbpOpenIddictScopeManager : IOpenIddictScopeManager, ITransientDependency
{
    protected IOpenIddictScopeRepository ScopeRepository { get; }
    protected IGuidGenerator GuidGenerator { get; }

    public AbpOpenIddictScopeManager(IOpenIddictScopeRepository scopeRepository, IGuidGenerator guidGenerator)
    {
        ScopeRepository = scopeRepository;
        GuidGenerator = guidGenerator;
    }

    public virtual async ValueTask<object> CreateAsync(OpenIddictScopeDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        Check.NotNull(descriptor, nameof(descriptor));
        if (string.IsNullOrWhiteSpace(descriptor.Name) || descriptor.Name.Contains(' '))
        {
            throw new BusinessException("Volo.Abp.OpenIddict:InvalidScope", $"The scope name '{descriptor.Name}' is empty or contains a space.");
        }

        // Only the name, display name, description and resources are copied. OpenIddict's manager
        // also stores the descriptor's localized display names, its localized descriptions and its
        // properties.
        var scope = new OpenIddictScope(GuidGenerator.Create(), descriptor.Name)
        {
            DisplayName = descriptor.DisplayName,
            Description = descriptor.Description,
            Resources = JsonSerializer.Serialize(descriptor.Resources.ToList())
        };
        await CreateAsync(scope, cancellationToken);
        return scope;
    }

    /// <summary>
    /// A record passed straight to this overload is checked only for a duplicate name, not for an
    /// empty name or a space. OpenIddict's manager runs all of its scope validation on this path
    /// and throws its validation exception, not a BusinessException.
    /// </summary>
    public virtual async ValueTask CreateAsync(object scope, CancellationToken cancellationToken = default)
    {
        var record = (OpenIddictScope)scope;
        if (await ScopeRepository.FindByNameAsync(record.Name, cancellationToken) != null)
        {
            throw new BusinessException("Volo.Abp.OpenIddict:DuplicateScope", $"A scope named '{record.Name}' already exists.");
        }

        await ScopeRepository.InsertAsync(record, autoSave: true, cancellationToken);
    }

    /// <summary>
    /// A null or empty name just finds nothing here. OpenIddict's manager throws ArgumentException
    /// for it.
    /// </summary>
    public virtual async ValueTask<object?> FindByNameAsync(string name, CancellationToken cancellationToken = default) =>
        await ScopeRepository.FindByNameAsync(name, cancellationToken);

    public virtual async ValueTask<object?> FindByIdAsync(string identifier, CancellationToken cancellationToken = default) =>
        Guid.TryParse(identifier, out var id) ? await ScopeRepository.FindAsync(id, cancellationToken: cancellationToken) : null;

    /// <summary>
    /// OpenIddict's scope manager implements each of these members. Here every one of them throws,
    /// so code that counts, lists, reads, updates or deletes scopes through this manager fails.
    /// </summary>
    public ValueTask<long> CountAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<long> CountAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask DeleteAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<object> FindByNamesAsync(ImmutableArray<string> names, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<object> FindByResourceAsync(string resource, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<TResult?> GetAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<TResult?> GetAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetDescriptionAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDescriptionsAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetDisplayNameAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<ImmutableDictionary<CultureInfo, string>> GetDisplayNamesAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetIdAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetLocalizedDescriptionAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetLocalizedDescriptionAsync(object scope, CultureInfo culture, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetLocalizedDisplayNameAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetLocalizedDisplayNameAsync(object scope, CultureInfo culture, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<string?> GetNameAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<ImmutableDictionary<string, JsonElement>> GetPropertiesAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask<ImmutableArray<string>> GetResourcesAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<object> ListAsync(int? count = null, int? offset = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<TResult> ListAsync<TResult>(Func<IQueryable<object>, IQueryable<TResult>> query, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<TResult> ListAsync<TState, TResult>(Func<IQueryable<object>, TState, IQueryable<TResult>> query, TState state, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<string> ListResourcesAsync(ImmutableArray<string> scopes, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask PopulateAsync(OpenIddictScopeDescriptor descriptor, object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask PopulateAsync(object scope, OpenIddictScopeDescriptor descriptor, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask UpdateAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public ValueTask UpdateAsync(object scope, OpenIddictScopeDescriptor descriptor, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public IAsyncEnumerable<ValidationResult> ValidateAsync(object scope, CancellationToken cancellationToken = default) => throw new NotSupportedException();
}

/*
 * Stand-in for Volo.Abp.OpenIddict.Domain's client applications: the OpenIddictApplication record
 * (lists kept as JSON string arrays, the client secret kept hashed), its repository, the
 * application descriptor with the client and logo addresses, and IAbpApplicationManager, which
 * checks a descriptor the way OpenIddict does and writes it to the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using OpenIddict.Abstractions;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;

namespace Volo.Abp.OpenIddict.Applications;

public class OpenIddictApplication : FullAuditedAggregateRoot<Guid>
{
    public virtual string? ApplicationType { get; set; }
    public virtual string ClientId { get; set; }
    /// <summary>The client secret's hash (see AbpApplicationManager.HashClientSecret), never the secret.</summary>
    public virtual string? ClientSecret { get; set; }
    public virtual string? ClientType { get; set; }
    public virtual string? ConsentType { get; set; }
    public virtual string? DisplayName { get; set; }
    /// <summary>JSON string array.</summary>
    public virtual string? Permissions { get; set; }
    /// <summary>JSON string array.</summary>
    public virtual string? RedirectUris { get; set; }
    /// <summary>JSON string array.</summary>
    public virtual string? PostLogoutRedirectUris { get; set; }
    /// <summary>JSON string array.</summary>
    public virtual string? Requirements { get; set; }
    public virtual string? ClientUri { get; set; }
    public virtual string? LogoUri { get; set; }

    protected OpenIddictApplication()
    {
    }

    public OpenIddictApplication(Guid id, string clientId) : base(id)
    {
        ClientId = Check.NotNullOrWhiteSpace(clientId, nameof(clientId));
    }
}

public class AbpApplicationDescriptor : OpenIddictApplicationDescriptor
{
    public string? ClientUri { get; set; }
    public string? LogoUri { get; set; }
}

public interface IOpenIddictApplicationRepository : IRepository<OpenIddictApplication, Guid>
{
    Task<OpenIddictApplication?> FindByClientIdAsync(string clientId, CancellationToken cancellationToken = default);
}

public class OpenIddictApplicationRepository : InMemoryRepository<OpenIddictApplication, Guid>, IOpenIddictApplicationRepository
{
    public OpenIddictApplicationRepository(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }

    public virtual Task<OpenIddictApplication?> FindByClientIdAsync(string clientId, CancellationToken cancellationToken = default) =>
        Task.FromResult(Filtered().FirstOrDefault(x => x.ClientId == clientId));
}

public interface IAbpApplicationManager
{
    /// <summary>Checks the descriptor and stores a new application from it.</summary>
    ValueTask<OpenIddictApplication> CreateAsync(OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default);

    /// <summary>Checks the descriptor and overwrites the stored application with it.</summary>
    ValueTask UpdateAsync(OpenIddictApplication application, OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default);
}

public class AbpApplicationManager : IAbpApplicationManager, ITransientDependency
{
    protected IOpenIddictApplicationRepository ApplicationRepository { get; }
    protected IGuidGenerator GuidGenerator { get; }

    public AbpApplicationManager(IOpenIddictApplicationRepository applicationRepository, IGuidGenerator guidGenerator)
    {
        ApplicationRepository = applicationRepository;
        GuidGenerator = guidGenerator;
    }

    public virtual async ValueTask<OpenIddictApplication> CreateAsync(OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await ValidateAsync(descriptor, null, cancellationToken);
        var application = new OpenIddictApplication(GuidGenerator.Create(), descriptor.ClientId!);
        Populate(application, descriptor);
        return await ApplicationRepository.InsertAsync(application, autoSave: true, cancellationToken);
    }

    public virtual async ValueTask UpdateAsync(OpenIddictApplication application, OpenIddictApplicationDescriptor descriptor, CancellationToken cancellationToken = default)
    {
        await ValidateAsync(descriptor, application.Id, cancellationToken);
        application.ClientId = descriptor.ClientId!;
        Populate(application, descriptor);
        await ApplicationRepository.UpdateAsync(application, autoSave: true, cancellationToken);
    }

    /// <summary>SHA-256 of the secret, base64; what the record keeps instead of the secret.</summary>
    public static string HashClientSecret(string secret) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    public static bool VerifyClientSecret(OpenIddictApplication application, string secret) =>
        application.ClientSecret != null &&
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(application.ClientSecret),
            Encoding.ASCII.GetBytes(HashClientSecret(secret)));

    protected virtual void Populate(OpenIddictApplication application, OpenIddictApplicationDescriptor descriptor)
    {
        application.ApplicationType = descriptor.ApplicationType;
        application.ClientType = descriptor.ClientType;
        // The secret is kept as an unsalted SHA-256 hash in base64. OpenIddict's application
        // manager stores a salted PBKDF2 hash instead, so a record written by one cannot be
        // checked by the other.
        application.ClientSecret = string.IsNullOrEmpty(descriptor.ClientSecret) ? null : HashClientSecret(descriptor.ClientSecret);
        application.ConsentType = descriptor.ConsentType;
        application.DisplayName = descriptor.DisplayName;
        application.Permissions = JsonSerializer.Serialize(descriptor.Permissions.ToList());
        application.RedirectUris = JsonSerializer.Serialize(descriptor.RedirectUris.Select(x => x.OriginalString).ToList());
        application.PostLogoutRedirectUris = JsonSerializer.Serialize(descriptor.PostLogoutRedirectUris.Select(x => x.OriginalString).ToList());
        application.Requirements = JsonSerializer.Serialize(descriptor.Requirements.ToList());
        if (descriptor is AbpApplicationDescriptor abpDescriptor)
        {
            application.ClientUri = abpDescriptor.ClientUri;
            application.LogoUri = abpDescriptor.LogoUri;
        }
    }

    protected virtual async Task ValidateAsync(OpenIddictApplicationDescriptor descriptor, Guid? existingId, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(descriptor.ClientId))
        {
            errors.Add("The client identifier cannot be null or empty.");
        }
        else
        {
            var other = await ApplicationRepository.FindByClientIdAsync(descriptor.ClientId, cancellationToken);
            if (other != null && other.Id != existingId)
            {
                errors.Add($"An application with the client identifier '{descriptor.ClientId}' already exists.");
            }
        }

        if (descriptor.ClientType != OpenIddictConstants.ClientTypes.Confidential &&
            descriptor.ClientType != OpenIddictConstants.ClientTypes.Public)
        {
            errors.Add($"The client type '{descriptor.ClientType}' is not supported.");
        }
        else if (descriptor.ClientType == OpenIddictConstants.ClientTypes.Confidential && string.IsNullOrEmpty(descriptor.ClientSecret))
        {
            errors.Add($"The confidential client '{descriptor.ClientId}' needs a client secret.");
        }
        else if (descriptor.ClientType == OpenIddictConstants.ClientTypes.Public && !string.IsNullOrEmpty(descriptor.ClientSecret))
        {
            errors.Add($"The public client '{descriptor.ClientId}' cannot have a client secret.");
        }

        if (!string.IsNullOrEmpty(descriptor.ConsentType) &&
            descriptor.ConsentType != OpenIddictConstants.ConsentTypes.Explicit &&
            descriptor.ConsentType != OpenIddictConstants.ConsentTypes.External &&
            descriptor.ConsentType != OpenIddictConstants.ConsentTypes.Implicit &&
            descriptor.ConsentType != OpenIddictConstants.ConsentTypes.Systematic)
        {
            errors.Add($"The consent type '{descriptor.ConsentType}' is not supported.");
        }

        foreach (var uri in descriptor.RedirectUris.Concat(descriptor.PostLogoutRedirectUris))
        {
            if (!uri.IsAbsoluteUri || uri.IsFile || !string.IsNullOrEmpty(uri.Fragment))
            {
                errors.Add($"The address '{uri.OriginalString}' must be absolute and without a fragment.");
            }
        }

        if (errors.Count > 0)
        {
            // All errors are joined into one ABP BusinessException. OpenIddict's manager instead
            // throws its own validation exception, which carries each validation result
            // separately.
            throw new BusinessException("Volo.Abp.OpenIddict:InvalidApplication", string.Join(" ", errors))
                .WithData("ClientId", descriptor.ClientId ?? string.Empty);
        }
    }
}

/*
 * Stand-in for Volo.Abp.OpenIddict.Domain's OpenIddictDataSeedContributorBase, in the form the
 * project's seeder calls it: built from configuration, the application repository and manager and
 * the scope repository and manager; CreateScopesAsync creates a scope that is missing;
 * CreateOrUpdateApplicationAsync turns grant types and scopes into OpenIddict permissions and
 * creates the client application, or overwrites the stored one with the same client id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using OpenIddict.Abstractions;
using Volo.Abp.OpenIddict.Applications;
using Volo.Abp.OpenIddict.Scopes;

namespace Volo.Abp.OpenIddict;

public abstract class OpenIddictDataSeedContributorBase
{
    protected IConfiguration Configuration { get; }
    protected IOpenIddictApplicationRepository OpenIddictApplicationRepository { get; }
    protected IAbpApplicationManager ApplicationManager { get; }
    protected IOpenIddictScopeRepository OpenIddictScopeRepository { get; }
    protected IOpenIddictScopeManager ScopeManager { get; }

    protected OpenIddictDataSeedContributorBase(
        IConfiguration configuration,
        IOpenIddictApplicationRepository openIddictApplicationRepository,
        IAbpApplicationManager applicationManager,
        IOpenIddictScopeRepository openIddictScopeRepository,
        IOpenIddictScopeManager scopeManager)
    {
        Configuration = configuration;
        OpenIddictApplicationRepository = openIddictApplicationRepository;
        ApplicationManager = applicationManager;
        OpenIddictScopeRepository = openIddictScopeRepository;
        ScopeManager = scopeManager;
    }

    /// <summary>Creates the scope unless one with its name is stored already.</summary>
    protected virtual async Task CreateScopesAsync(OpenIddictScopeDescriptor scope)
    {
        if (await OpenIddictScopeRepository.FindByNameAsync(scope.Name!) == null)
        {
            await ScopeManager.CreateAsync(scope);
        }
    }

    /// <param name="name">The application type ("web" or "native").</param>
    /// <param name="clientId">The client identifier; an application stored with it is updated.</param>
    /// <param name="type">The client type: confidential (needs <paramref name="clientSecret"/>) or public (has none).</param>
    /// <param name="scopes">Scope names, with or without the "scp:" prefix.</param>
    /// <param name="permissions">Extra permissions stored as given.</param>
    protected virtual async Task CreateOrUpdateApplicationAsync(
        string name,
        string clientId,
        string type,
        string consentType,
        string displayName,
        string? clientSecret,
        List<string> grantTypes,
        List<string> scopes,
        List<string>? redirectUris = null,
        List<string>? postLogoutRedirectUris = null,
        string? clientUri = null,
        string? logoUri = null,
        List<string>? permissions = null)
    {
        Check.NotNullOrWhiteSpace(clientId, nameof(clientId));
        var descriptor = new AbpApplicationDescriptor
        {
            ApplicationType = name,
            ClientId = clientId,
            ClientType = type,
            ClientSecret = clientSecret,
            ConsentType = consentType,
            DisplayName = displayName,
            ClientUri = clientUri,
            LogoUri = logoUri
        };

        foreach (var permission in BuildPermissions(grantTypes ?? new List<string>(), scopes ?? new List<string>())
                     .Concat(permissions ?? new List<string>()))
        {
            descriptor.Permissions.Add(permission);
        }

        foreach (var uri in redirectUris ?? new List<string>())
        {
            descriptor.RedirectUris.Add(ParseUri(uri, nameof(redirectUris)));
        }

        foreach (var uri in postLogoutRedirectUris ?? new List<string>())
        {
            descriptor.PostLogoutRedirectUris.Add(ParseUri(uri, nameof(postLogoutRedirectUris)));
        }

        var application = await OpenIddictApplicationRepository.FindByClientIdAsync(clientId);
        if (application == null)
        {
            await ApplicationManager.CreateAsync(descriptor);
        }
        else
        {
            await ApplicationManager.UpdateAsync(application, descriptor);
        }
    }

    /// <summary>
    /// The endpoints, grant types, response types and scopes the grant types and scopes need:
    /// the authorization and end-session endpoints for the browser flows, the token endpoint for
    /// every flow but the implicit one, revocation and introspection for any flow.
    /// </summary>
    protected virtual List<string> BuildPermissions(IReadOnlyCollection<string> grantTypes, IEnumerable<string> scopes)
    {
        var permissions = new List<string>();

        void Add(string permission)
        {
            if (!permissions.Contains(permission))
            {
                permissions.Add(permission);
            }
        }

        var hasCode = grantTypes.Contains(OpenIddictConstants.GrantTypes.AuthorizationCode);
        var hasImplicit = grantTypes.Contains(OpenIddictConstants.GrantTypes.Implicit);
        if (hasCode || hasImplicit)
        {
            Add(OpenIddictConstants.Permissions.Endpoints.Authorization);
            Add(OpenIddictConstants.Permissions.Endpoints.EndSession);
        }

        if (grantTypes.Any(x => x != OpenIddictConstants.GrantTypes.Implicit))
        {
            Add(OpenIddictConstants.Permissions.Endpoints.Token);
        }

        if (grantTypes.Count > 0)
        {
            Add(OpenIddictConstants.Permissions.Endpoints.Revocation);
            Add(OpenIddictConstants.Permissions.Endpoints.Introspection);
        }

        foreach (var grantType in grantTypes)
        {
            Add(OpenIddictConstants.Permissions.Prefixes.GrantType + grantType);
            if (grantType == OpenIddictConstants.GrantTypes.DeviceCode)
            {
                Add(OpenIddictConstants.Permissions.Endpoints.DeviceAuthorization);
            }
        }

        if (hasCode)
        {
            Add(OpenIddictConstants.Permissions.ResponseTypes.Code);
        }

        if (hasImplicit)
        {
            Add(OpenIddictConstants.Permissions.ResponseTypes.IdToken);
            Add(OpenIddictConstants.Permissions.ResponseTypes.IdTokenToken);
            Add(OpenIddictConstants.Permissions.ResponseTypes.Token);
        }

        if (hasCode && hasImplicit)
        {
            Add(OpenIddictConstants.Permissions.ResponseTypes.CodeIdToken);
            Add(OpenIddictConstants.Permissions.ResponseTypes.CodeIdTokenToken);
            Add(OpenIddictConstants.Permissions.ResponseTypes.CodeToken);
        }

        foreach (var scope in scopes.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            Add(scope.StartsWith(OpenIddictConstants.Permissions.Prefixes.Scope, StringComparison.Ordinal)
                ? scope
                : OpenIddictConstants.Permissions.Prefixes.Scope + scope);
        }

        return permissions;
    }

    protected virtual Uri ParseUri(string uri, string parameterName)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var result) || result.IsFile || !result.IsWellFormedOriginalString())
        {
            throw new BusinessException("Volo.Abp.OpenIddict:InvalidRedirectUri", $"'{uri}' in {parameterName} is not an absolute address.")
                .WithData("Uri", uri);
        }

        return result;
    }
}

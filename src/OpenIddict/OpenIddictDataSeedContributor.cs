/*
 * Registers the host's API scope and the sign-in client applications read from the
 * "OpenIddict:Applications" configuration section, then patches the stored records so their
 * permissions and redirect addresses include what the configuration needs. SeedAsync creates the
 * scope first and then walks three groups of clients: every configured RenraTia_* web client, the
 * RenraTia_App test client and the RenraTia_Swagger client. Redirect lists are built by joining
 * a client's RootUrl with a default path and adding any configured extra addresses, normalised and
 * de-duplicated case-insensitively. After the base helper writes each client,
 * EnsureRedirectUrisAsync reloads the stored record and appends any expected address it lacks.
 * Stored addresses are never removed by this code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using OpenIddict.Abstractions;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.OpenIddict;
using Volo.Abp.OpenIddict.Applications;
using Volo.Abp.OpenIddict.Scopes;
using Volo.Abp.Uow;

namespace RenraTia.OpenIddict;

public class OpenIddictDataSeedContributor : OpenIddictDataSeedContributorBase, IDataSeedContributor, ITransientDependency
{
    /// <summary>
    /// Kept alongside the base class so stored applications can be reloaded and patched directly
    /// after the base helper has written them.
    /// </summary>
    private readonly IOpenIddictApplicationRepository _openIddictApplicationRepository;

    public OpenIddictDataSeedContributor(
        IConfiguration configuration,
        IOpenIddictApplicationRepository openIddictApplicationRepository,
        IAbpApplicationManager applicationManager,
        IOpenIddictScopeRepository openIddictScopeRepository,
        IOpenIddictScopeManager scopeManager)
        : base(
            configuration,
            openIddictApplicationRepository,
            applicationManager,
            openIddictScopeRepository,
            scopeManager)
    {
        _openIddictApplicationRepository = openIddictApplicationRepository;
    }

    [UnitOfWork]
    public virtual async Task SeedAsync(DataSeedContext context)
    {
        /* Instead of ConfigurationBasedSeedAsync, you can implement the seed logic manually here */
        if (context.TenantId.HasValue)
        {
            return;
        }

        // The scope is created before the clients, whose scope lists name "RenraTia".
        await CreateScopesAsync();
        await CreateApplicationsAsync();
    }

    private async Task CreateScopesAsync()
    {
        // Display name and resource both use the same string as the scope name, so tokens for this
        // scope target the "RenraTia" resource.
        await CreateScopesAsync(new OpenIddictScopeDescriptor
        {
            Name = "RenraTia",
            DisplayName = "RenraTia API",
            Resources = { "RenraTia" }
        });
    }

    private async Task CreateApplicationsAsync()
    {
        // Shared by all three client groups, so every client can request the same identity scopes
        // plus the API scope.
        var commonScopes = new List<string>
        {
            "scp:address",
            "scp:email",
            "scp:phone",
            "scp:profile",
            "scp:roles",
            "RenraTia"
        };

        // ================= 1. 注册 Web 客户端 (RenraTia_*) =================
        var webClients = Configuration.GetSection("OpenIddict:Applications")
            .GetChildren()
            .Where(x => x.Key.StartsWith("RenraTia_", StringComparison.Ordinal))
            .Where(x => x.Key != "RenraTia_App" && x.Key != "RenraTia_Swagger")
            .Where(x => !string.IsNullOrWhiteSpace(x.GetSection("ClientId").Value))
            .Select(x => x.Key)
            .ToArray();

        // Each key that survives the filters above is one confidential web client. For example, a
        // section "RenraTia_Admin" with a ClientId is included, while "RenraTia_App",
        // "RenraTia_Swagger" and any entry with a blank ClientId are skipped.
        foreach (var clientName in webClients)
        {
            var clientId = Configuration[$"OpenIddict:Applications:{clientName}:ClientId"];
            if (string.IsNullOrWhiteSpace(clientId)) continue;

            // A trailing slash is trimmed so that appending "/signin-oidc" yields exactly one
            // slash between root and path.
            var rootUrl = Configuration[$"OpenIddict:Applications:{clientName}:RootUrl"]?.TrimEnd('/');
            var clientSecret = Configuration[$"OpenIddict:Applications:{clientName}:ClientSecret"];

            var redirectUris = BuildRedirectUriList(
                rootUrl,
                "/signin-oidc",
                GetExtraUris(clientName, "ExtraRedirectUris"));

            // Post-logout addresses get the cookie sign-out path plus, for each absolute
            // "/sign-out-cookie" entry, a same-origin "/signout-callback-oidc" entry.
            var postLogoutRedirectUris = WithOidcSignOutCallbackUris(
                BuildRedirectUriList(
                    rootUrl,
                    "/sign-out-cookie",
                    GetExtraUris(clientName, "ExtraPostLogoutRedirectUris")));

            await CreateOrUpdateApplicationAsync(
                name: "web",
                clientId: clientId,
                type: OpenIddictConstants.ClientTypes.Confidential,
                consentType: OpenIddictConstants.ConsentTypes.Implicit,
                displayName: clientName,
                clientSecret: clientSecret,
                grantTypes: new List<string>
                {
                    OpenIddictConstants.GrantTypes.AuthorizationCode,
                    OpenIddictConstants.GrantTypes.Implicit,
                    OpenIddictConstants.GrantTypes.RefreshToken
                },
                scopes: commonScopes,
                redirectUris: redirectUris,
                postLogoutRedirectUris: postLogoutRedirectUris,
                clientUri: rootUrl
            );

            // This runs after CreateOrUpdateApplicationAsync, so the record it patches reflects
            // the write just made.
            var app = await _openIddictApplicationRepository.FindByClientIdAsync(clientId);
            if (app != null)
            {
                var neededPermissions = new[]
                {
                    OpenIddictConstants.Permissions.ResponseTypes.CodeIdToken,
                    OpenIddictConstants.Permissions.Prefixes.Endpoint + "pushed_authorization"
                };

                // Permissions are stored as a JSON string array. A null column is read as an empty
                // list, and only missing entries are appended, so repeated seeding adds nothing
                // new.
                var permissions = JsonSerializer.Deserialize<List<string>>(app.Permissions ?? "[]") ?? new List<string>();
                var missing = neededPermissions.Where(p => !permissions.Contains(p)).ToList();
                if (missing.Count > 0)
                {
                    permissions.AddRange(missing);
                    app.Permissions = JsonSerializer.Serialize(permissions);
                    await _openIddictApplicationRepository.UpdateAsync(app);
                }
            }

            // Existing stored redirect addresses are kept, and only new ones are added.
            await EnsureRedirectUrisAsync(clientId, redirectUris, postLogoutRedirectUris);
        }

        // ================= 2. 注册控制台测试客户端 =================
        var consoleClientId = Configuration["OpenIddict:Applications:RenraTia_App:ClientId"];
        // The test client is public, so it is registered with no secret. Its redirect lists use an
        // empty default path, which makes the root address itself the first entry.
        if (!string.IsNullOrWhiteSpace(consoleClientId))
        {
            var rootUrl = Configuration["OpenIddict:Applications:RenraTia_App:RootUrl"]?.TrimEnd('/');
            await CreateOrUpdateApplicationAsync(
                name: "web",
                clientId: consoleClientId,
                type: OpenIddictConstants.ClientTypes.Public,
                consentType: OpenIddictConstants.ConsentTypes.Implicit,
                displayName: "Console Test / Angular Application",
                clientSecret: null,
                grantTypes: new List<string>
                {
                    OpenIddictConstants.GrantTypes.AuthorizationCode,
                    OpenIddictConstants.GrantTypes.Password,
                    OpenIddictConstants.GrantTypes.ClientCredentials,
                    OpenIddictConstants.GrantTypes.RefreshToken,
                    "LinkLogin",
                    "Impersonation"
                },
                scopes: commonScopes,
                redirectUris: BuildRedirectUriList(
                    rootUrl,
                    string.Empty,
                    GetExtraUris("RenraTia_App", "ExtraRedirectUris")),
                postLogoutRedirectUris: BuildRedirectUriList(
                    rootUrl,
                    string.Empty,
                    GetExtraUris("RenraTia_App", "ExtraPostLogoutRedirectUris")),
                clientUri: rootUrl,
                logoUri: "/images/clients/angular.svg"
            );
        }

        // ================= 3. 注册 Swagger Client（后端自己的 API 文档页）=================
        var swaggerClientId = Configuration["OpenIddict:Applications:RenraTia_Swagger:ClientId"];
        // The Swagger client is registered only when its ClientId is configured.
        if (!string.IsNullOrWhiteSpace(swaggerClientId))
        {
            // With no RootUrl the redirect list holds only the extra addresses, and the client
            // address passed below becomes "/swagger".
            var rootUrl = Configuration["OpenIddict:Applications:RenraTia_Swagger:RootUrl"]?.TrimEnd('/');
            var swaggerRedirectUris = BuildRedirectUriList(
                rootUrl,
                "/swagger/oauth2-redirect.html",
                GetExtraUris("RenraTia_Swagger", "ExtraRedirectUris"));

            await CreateOrUpdateApplicationAsync(
                name: "web",
                clientId: swaggerClientId,
                type: OpenIddictConstants.ClientTypes.Public,
                consentType: OpenIddictConstants.ConsentTypes.Implicit,
                displayName: "Swagger Application",
                clientSecret: null,
                grantTypes: new List<string>
                {
                    OpenIddictConstants.GrantTypes.AuthorizationCode
                },
                scopes: commonScopes,
                redirectUris: swaggerRedirectUris,
                postLogoutRedirectUris: null,
                clientUri: (rootUrl ?? string.Empty).EnsureEndsWith('/') + "swagger",
                logoUri: "/images/clients/swagger.svg"
            );

            // An empty post-logout list is passed, so only redirect addresses can change on this
            // record.
            await EnsureRedirectUrisAsync(swaggerClientId, swaggerRedirectUris, Array.Empty<string>());
        }
    }

    /// <summary>
    /// Returns an empty array when the section is absent or has no array, so callers never receive
    /// null.
    /// </summary>
    private string[] GetExtraUris(string clientName, string key)
    {
        return Configuration
            .GetSection($"OpenIddict:Applications:{clientName}:{key}")
            .Get<string[]>() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Additive update: addresses already stored stay in place, missing expected ones are appended,
    /// and the record is saved only if either list grew. When no application with this ClientId
    /// exists, nothing happens.
    /// </summary>
    private async Task EnsureRedirectUrisAsync(
        string clientId,
        IReadOnlyCollection<string> expectedRedirectUris,
        IReadOnlyCollection<string> expectedPostLogoutRedirectUris)
    {
        var application = await _openIddictApplicationRepository.FindByClientIdAsync(clientId);
        if (application == null)
        {
            return;
        }

        var changed = false;
        // A blank or malformed stored value reads as empty. If anything is then added, the column
        // is rewritten with only the expected addresses.
        var redirectUris = DeserializeUriList(application.RedirectUris);
        if (UnionUris(redirectUris, expectedRedirectUris))
        {
            application.RedirectUris = JsonSerializer.Serialize(redirectUris);
            changed = true;
        }

        var postLogoutRedirectUris = DeserializeUriList(application.PostLogoutRedirectUris);
        if (UnionUris(postLogoutRedirectUris, expectedPostLogoutRedirectUris))
        {
            application.PostLogoutRedirectUris = JsonSerializer.Serialize(postLogoutRedirectUris);
            changed = true;
        }

        if (changed)
        {
            await _openIddictApplicationRepository.UpdateAsync(application);
        }
    }

    private static List<string> DeserializeUriList(string? json)
    {
        // Blank input returns an empty list without reaching the JSON parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new List<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// 将目标 URI 集合并入现有列表，返回是否有新增
    /// </summary>
    private static bool UnionUris(List<string> target, IEnumerable<string> expected)
    {
        // Existing entries are compared in normalised form but left unchanged in the list. For
        // example, a stored "X/" already covers an expected "x", so that entry is not added again.
        var existing = new HashSet<string>(
            target
                .Where(uri => !string.IsNullOrWhiteSpace(uri))
                .Select(uri => uri.Trim().TrimEnd('/')),
            StringComparer.OrdinalIgnoreCase);

        var changed = false;

        foreach (var uri in expected)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                continue;
            }

            // New entries are stored normalised, with surrounding spaces and trailing slashes
            // removed.
            var normalized = uri.Trim().TrimEnd('/');
            if (existing.Add(normalized))
            {
                target.Add(normalized);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// 对每个指向 /sign-out-cookie 的登出回跳地址，额外加入同源的 /signout-callback-oidc，
    /// 因为 post_logout_redirect 必须精确匹配注册列表，需要同时允许两条路径。
    /// </summary>
    private static List<string> WithOidcSignOutCallbackUris(IEnumerable<string> uris)
    {
        var expandedUris = new List<string>(uris);
        var seen = new HashSet<string>(expandedUris, StringComparer.OrdinalIgnoreCase);

        // The loop runs over a snapshot because the callback addresses are appended to the same
        // list while it is being walked.
        foreach (var uri in expandedUris.ToArray())
        {
            // Entries that are not absolute, or whose path is not "/sign-out-cookie" (with or
            // without a trailing slash), are passed through unchanged.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri) ||
                !parsedUri.AbsolutePath.TrimEnd('/').Equals("/sign-out-cookie", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keeps the scheme, host and port of the sign-out address but replaces the path and
            // drops the query and fragment. GetLeftPart then cuts the result back to scheme,
            // authority and path.
            var signOutCallbackUri = new UriBuilder(parsedUri)
            {
                Path = "/signout-callback-oidc",
                Query = string.Empty,
                Fragment = string.Empty
            }.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/');

            if (seen.Add(signOutCallbackUri))
            {
                expandedUris.Add(signOutCallbackUri);
            }
        }

        return expandedUris;
    }

    /// <summary>
    /// The root-plus-default address comes first, followed by the extras in their configured order.
    /// Duplicates that differ only by case, trailing slash or surrounding space are dropped.
    /// </summary>
    private static List<string> BuildRedirectUriList(string? rootUrl, string defaultPath, IEnumerable<string> extraUris)
    {
        var uris = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri))
            {
                return;
            }

            var normalized = uri.Trim().TrimEnd('/');
            // The second blank check catches input that was only slashes, which is empty after
            // trimming.
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return;
            }

            if (seen.Add(normalized))
            {
                uris.Add(normalized);
            }
        }

        if (!string.IsNullOrWhiteSpace(rootUrl))
        {
            Add(rootUrl.TrimEnd('/') + defaultPath);
        }

        foreach (var uri in extraUris ?? Array.Empty<string>())
        {
            Add(uri);
        }

        return uris;
    }
}

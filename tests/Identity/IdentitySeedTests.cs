/*
 * The identity seeders as the start runs them: the tenant static roles and their grants, the
 * default organisation-unit tree, and the host's OpenIddict scope and client applications; a new
 * user's password checked by the password settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Host;
using RenraTia.OpenIddict;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.OpenIddict.Applications;
using Volo.Abp.OpenIddict.Scopes;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;
using Xunit;

namespace RenraTia.Tests.Identity;

/// <summary>
/// Joining the xUnit collection gives every test the one shared RenraTiaFixture and keeps these
/// tests from running in parallel with the other classes in it, so tests that write data use a
/// fresh Guid tenant to keep their rows apart.
/// </summary>
[Collection(AppCollection.Name)]
public class IdentitySeedTests
{
    private readonly RenraTiaFixture _fixture;

    public IdentitySeedTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Start_gives_each_tenant_its_static_roles_with_their_default_permissions()
    {
        // The tenant is found by name, and the `!` below assumes the start created it; if the
        // lookup returns null, the test fails at tenant!.Id with a NullReferenceException.
        var tenant = await _fixture.Get<ITenantRepository>().FindByNameAsync("DEMO");
        var roles = _fixture.Get<IIdentityRoleRepository>();
        var checker = _fixture.Get<IPermissionChecker>();

        // Outside a tenant scope the repository sees host rows, and roles are seeded per tenant,
        // so the host list must be empty.
        Assert.Empty(await roles.GetListAsync()); // host: none
        // Tenant returns a disposable that switches the current tenant until the using block ends;
        // the repository and the checker inside it read that tenant's data.
        using (_fixture.Tenant(tenant!.Id))
        {
            var list = await roles.GetListAsync();
            // The names are sorted so that the check does not depend on the order in which the
            // seeder inserted the roles.
            Assert.Equal(new[] { "campus-admin", "instructor", "student" }, list.Select(x => x.Name).OrderBy(x => x));
            Assert.All(list, role => Assert.True(role.IsStatic && role.IsPublic));

            // Role builds a principal that carries only a role claim, so each grant check goes
            // through the role alone, with no user behind it.
            Assert.True(await checker.IsGrantedAsync(Role("instructor"), "RenraTia.Attendances.Submit"));
            Assert.True(await checker.IsGrantedAsync(Role("student"), "RenraTia.StudentPortal.Access"));
            Assert.False(await checker.IsGrantedAsync(Role("student"), "RenraTia.SysDictTypes"));
            Assert.True(await checker.IsGrantedAsync(Role("campus-admin"), "RenraTia.DataScopes"));
            Assert.True(await checker.IsGrantedAsync(Role("campus-admin"), "RenraTia.Textbooks"));
            // Holding RenraTia.Textbooks does not imply the narrower RenraTia.Textbooks.Edit; each
            // name is granted or refused on its own.
            Assert.False(await checker.IsGrantedAsync(Role("campus-admin"), "RenraTia.Textbooks.Edit"));
        }
    }

    [Fact]
    public async Task Rerunning_the_seed_creates_no_second_role_even_for_a_name_in_other_letter_case_and_grants_to_it()
    {
        // The tenant id is never stored as a tenant row; the seed works from the id carried in
        // DataSeedContext alone.
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            // The role is created in mixed case before any seed runs, so the seeder meets a name
            // that differs from its own "campus-admin" only in letter case.
            var roleManager = _fixture.Get<IdentityRoleManager>();
            (await roleManager.CreateAsync(new IdentityRole(Guid.NewGuid(), "Campus-Admin", tenantId))).CheckErrors();

            // The seed runs twice: both the existing mixed-case role and a repeated run must
            // produce no second role.
            await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenantId));
            await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenantId));

            var names = (await _fixture.Get<IIdentityRoleRepository>().GetListAsync()).Select(x => x.Name).OrderBy(x => x);
            // Three roles remain after both runs, and the pre-existing "Campus-Admin" keeps its
            // letter case, so the seeder matched it case-insensitively instead of adding
            // "campus-admin".
            Assert.Equal(new[] { "Campus-Admin", "instructor", "student" }, names);
            // The default grants still land on the existing role, which is checked under its
            // stored mixed-case name.
            Assert.True(await _fixture.Get<IPermissionChecker>().IsGrantedAsync(Role("Campus-Admin"), "RenraTia.DataScopes"));
        }
    }

    [Fact]
    public async Task A_new_users_password_is_checked_by_the_tenants_password_settings()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var userManager = _fixture.Get<IdentityUserManager>();
            // Each call builds an unsaved user in the scoped tenant with a new id and an address
            // derived from the name.
            IdentityUser User(string name) => new(Guid.NewGuid(), name, name + "@x.test", tenantId);
            (await userManager.CreateAsync(User("erin"), "abcdef")).CheckErrors();

            // The rule is stored at tenant level after one user already exists, and the next
            // create must already obey it, so the setting is read when a user is created rather
            // than fixed earlier.
            await _fixture.Get<ISettingManager>().SetForTenantAsync(tenantId, "Abp.Identity.Password.RequireDigit", "True");
            // Exactly one error is expected: the six-letter password passes every other rule and
            // fails only the digit rule; appending "1" then makes it acceptable.
            Assert.Equal("PasswordRequiresDigit", Assert.Single((await userManager.CreateAsync(User("frank"), "abcdef")).Errors).Code);
            (await userManager.CreateAsync(User("grace"), "abcdef1")).CheckErrors();
        }
    }

    [Fact]
    public async Task Tenant_seed_builds_the_default_unit_tree_once_with_three_non_admin_users_in_teaching()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var userManager = _fixture.Get<IdentityUserManager>();
            // One name is "ADMIN" in capitals, and "dave" comes first in creation order, which
            // lets the membership check tell a name-based choice from a creation-order one.
            foreach (var name in new[] { "dave", "ADMIN", "carol", "alice", "bob" })
            {
                (await userManager.CreateAsync(new IdentityUser(Guid.NewGuid(), name, name + "@x.test", tenantId))).CheckErrors();
            }

            // Two runs check that the tree and its memberships are built only once.
            await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenantId));
            await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenantId));

            var units = await _fixture.Get<IRepository<OrganizationUnit, Guid>>().GetListAsync();
            // Assert.Single fails if the second run added another root.
            var root = Assert.Single(units, x => x.ParentId == null);
            Assert.Equal("总部", root.DisplayName);
            // The two children are ordered by their Code so the expected order does not depend on
            // the order in which the repository returns them.
            Assert.Equal(new[] { "教学部", "招生部" }, units.Where(x => x.ParentId == root.Id).OrderBy(x => x.Code).Select(x => x.DisplayName));
            // Single would throw if a repeated run had created a duplicate of this unit.
            var teaching = units.Single(x => x.DisplayName == "教学部");

            var members = (await _fixture.Get<IIdentityUserRepository>().GetListAsync())
                .Where(x => x.IsInOrganizationUnit(teaching.Id)).Select(x => x.UserName).OrderBy(x => x);
            // Of alice, bob, carol and dave, "dave" is left out even though he was created first,
            // and "ADMIN" is left out despite its capitals; the result matches the first three
            // non-admin names in alphabetical order.
            Assert.Equal(new[] { "alice", "bob", "carol" }, members);
        }
    }

    [Fact]
    public async Task Tenant_seed_adds_no_units_when_the_tenant_already_has_one()
    {
        var tenantId = Guid.NewGuid();
        using (_fixture.Tenant(tenantId))
        {
            var units = _fixture.Get<IRepository<OrganizationUnit, Guid>>();
            // autoSave commits the row at once, so the seeder that runs next sees that the tenant
            // already has a unit.
            await units.InsertAsync(new OrganizationUnit(Guid.NewGuid(), "自建", null, tenantId), autoSave: true);

            await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenantId));

            // The hand-made unit is the only one left, so the seeder adds nothing to a tenant that
            // already has any unit.
            Assert.Equal("自建", Assert.Single(await units.GetListAsync()).DisplayName);
        }
    }

    [Fact]
    public async Task Start_registers_the_scope_and_the_configured_clients_in_the_host()
    {
        // These lookups run without a tenant scope, because the scope and the clients are host
        // data.
        Assert.NotNull(await _fixture.Get<IOpenIddictScopeRepository>().FindByNameAsync("RenraTia"));
        var applications = _fixture.Get<IOpenIddictApplicationRepository>();

        var web = await applications.FindByClientIdAsync("RenraTia_Web");
        Assert.Equal("confidential", web!.ClientType);
        // The secret is checked through the application manager against what the seeder stored,
        // not by reading the ClientSecret column.
        Assert.True(AbpApplicationManager.VerifyClientSecret(web, "1q2w3e*"));
        // Redirect addresses and permissions are stored as JSON array strings, which List parses.
        Assert.Contains("https://localhost:44300/signin-oidc", List(web.RedirectUris));
        Assert.Equal(new[] { "https://localhost:44300/sign-out-cookie", "https://localhost:44300/signout-callback-oidc" },
            List(web.PostLogoutRedirectUris));
        // The prefixes follow OpenIddict's permission naming: "rst:" for a response type, "ept:"
        // for an endpoint, "gt:" for a grant type and "scp:" for a scope.
        Assert.Contains("rst:code id_token", List(web.Permissions));
        Assert.Contains("ept:pushed_authorization", List(web.Permissions));
        Assert.Contains("gt:implicit", List(web.Permissions));
        Assert.Contains("scp:RenraTia", List(web.Permissions));

        var app = await applications.FindByClientIdAsync("RenraTia_App");
        Assert.Equal("public", app!.ClientType);
        Assert.Contains("gt:password", List(app.Permissions));
        Assert.Contains("gt:Impersonation", List(app.Permissions));
        // Assert.Equal, not Contains, so the app client has exactly one redirect address.
        Assert.Equal(new[] { "http://localhost:4200" }, List(app.RedirectUris));

        var swagger = await applications.FindByClientIdAsync("RenraTia_Swagger");
        Assert.Equal("public", swagger!.ClientType);
        Assert.Equal(new[] { "https://localhost:44301/swagger/oauth2-redirect.html" }, List(swagger.RedirectUris));
        Assert.Equal("https://localhost:44301/swagger", swagger.ClientUri);
    }

    [Fact]
    public async Task A_second_run_adds_newly_configured_redirect_addresses_and_keeps_the_others()
    {
        // Built from the test's base directory plus in-memory overrides that add one extra address
        // per list at index 0; the extra redirect address ends with a slash.
        var configuration = RenraTiaHost.BuildConfiguration(AppContext.BaseDirectory, new Dictionary<string, string?>
        {
            ["OpenIddict:Applications:RenraTia_Web:ExtraRedirectUris:0"] = "https://web.example.com/signin-oidc/",
            ["OpenIddict:Applications:RenraTia_Web:ExtraPostLogoutRedirectUris:0"] = "https://web.example.com/sign-out-cookie"
        });
        using var scope = _fixture.Services.CreateScope();
        // ActivatorUtilities takes the configuration from the argument and every other dependency
        // from the scope, so only this seeder sees the extra addresses.
        var seeder = ActivatorUtilities.CreateInstance<OpenIddictDataSeedContributor>(scope.ServiceProvider, configuration);
        // Running it twice checks that a second run adds no duplicate entries.
        await seeder.SeedAsync(new DataSeedContext());
        await seeder.SeedAsync(new DataSeedContext());

        var web = await _fixture.Get<IOpenIddictApplicationRepository>().FindByClientIdAsync("RenraTia_Web");
        // The extra redirect address is stored without its trailing slash, and the address
        // configured first keeps its place.
        Assert.Equal(new[] { "https://localhost:44300/signin-oidc", "https://web.example.com/signin-oidc" }, List(web!.RedirectUris));
        // Only the sign-out-cookie path was configured for the extra origin, yet its
        // signout-callback-oidc path appears too; the entries are grouped by path, with the
        // original origin first in each group.
        Assert.Equal(new[]
        {
            "https://localhost:44300/sign-out-cookie", "https://web.example.com/sign-out-cookie",
            "https://localhost:44300/signout-callback-oidc", "https://web.example.com/signout-callback-oidc"
        }, List(web.PostLogoutRedirectUris));
        // This overload asserts that the value occurs exactly once, so repeated runs do not append
        // the same permission again.
        Assert.Single(List(web.Permissions), "ept:pushed_authorization");
    }

    /// <summary>
    /// The non-empty authentication type "test" makes ClaimsIdentity.IsAuthenticated true, so the
    /// principal counts as signed in.
    /// </summary>
    private static ClaimsPrincipal Role(string name) =>
        new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, name) }, "test"));

    /// <summary>
    /// A null column is read as an empty list; the `!` holds because deserializing a JSON array
    /// never yields null.
    /// </summary>
    private static List<string> List(string? json) => JsonSerializer.Deserialize<List<string>>(json ?? "[]")!;
}

/*
 * The module's start-up, its setting definitions, the database localization texts and languages,
 * and read-only teaching content in tenants.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using RenraTia.Localization;
using RenraTia.MultiTenancy;
using Volo.Abp;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Localization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.SettingManagement;
using Volo.Abp.Settings;
using Xunit;

namespace RenraTia.Tests.Foundation;

/// <summary>
/// Every test here shares one fixture through the xUnit collection, and xUnit does not run tests of
/// one collection in parallel. That matters because several tests change static switches, shared
/// options or database rows and put them back in finally blocks.
/// </summary>
[Collection(AppCollection.Name)]
public class FoundationTests
{
    private readonly RenraTiaFixture _fixture;

    public FoundationTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void Module_start_up_configures_the_framework()
    {
        Assert.True(RenraTiaEducationFeature.Enabled);

        // These identity values are what the fixture's host resolved from its own configuration.
        // The next test starts a second host with overrides, so this test pins down the defaults
        // it compares against.
        var identity = _fixture.Get<IOptions<IdentityOptions>>().Value;
        Assert.Equal(6, identity.Password.RequiredLength);
        Assert.True(identity.Password.RequireDigit && identity.Password.RequireNonAlphanumeric);
        Assert.True(identity.Lockout.AllowedForNewUsers);
        Assert.Equal(5, identity.Lockout.MaxFailedAccessAttempts);
        Assert.Equal(TimeSpan.FromMinutes(10), identity.Lockout.DefaultLockoutTimeSpan);
        Assert.False(identity.User.RequireUniqueEmail);

        Assert.Equal(SequentialGuidType.SequentialAsString,
            _fixture.Get<IOptions<AbpSequentialGuidGeneratorOptions>>().Value.DefaultSequentialGuidType);
        // First() makes order part of the contract: the content read-only provider must be the
        // first permission value provider registered, not just one of them.
        Assert.Equal(typeof(ContentReadOnlyPermissionValueProvider),
            _fixture.Get<IOptions<AbpPermissionOptions>>().Value.ValueProviders.First());
        Assert.IsType<DbLanguageProvider>(_fixture.Get<ILanguageProvider>());
        // Assert.Single fails on zero or on two, so a resource that lacks the database
        // contributor, or has it registered twice, both fail this check.
        Assert.All(_fixture.Get<IOptions<AbpLocalizationOptions>>().Value.Resources.Values, resource =>
            Assert.Single(resource.Contributors.OfType<DatabaseLocalizationResourceContributor>()));
    }

    [Fact]
    public async Task Configuration_sets_the_education_switch_and_identity_rules_and_shutdown_stops_the_snapshot_store()
    {
        // The in-memory dictionary overrides the files found in the base directory. Each of the
        // three keys targets one thing the host reads at start-up: the education switch, the
        // password length and the unique-email rule.
        var configuration = Host.RenraTiaHost.BuildConfiguration(AppContext.BaseDirectory, new System.Collections.Generic.Dictionary<string, string?>
        {
            ["RenraTia:Education:IsEnabled"] = "false",
            ["Identity:Password:RequiredLength"] = "10",
            ["Identity:User:RequireUniqueEmail"] = "true"
        });
        // The store's timer is a private static field, so the test reads it through reflection. A
        // non-null value means the store is running.
        var timer = typeof(LocalizationSnapshotStore).GetField("_timer",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // The fixture's store is stopped first. A timer seen after StartAsync must then come from
        // the new host, and a null after ShutdownAsync shows that shutdown stopped it.
        LocalizationSnapshotStore.Stop();
        try
        {
            // The using disposes the second host even when an assertion throws before
            // ShutdownAsync.
            using var application = await Host.RenraTiaHost.StartAsync(configuration);
            Assert.NotNull(timer.GetValue(null));
            Assert.False(RenraTiaEducationFeature.Enabled);
            var identity = application.ServiceProvider.GetRequiredService<IOptions<IdentityOptions>>().Value;
            Assert.Equal(10, identity.Password.RequiredLength);
            Assert.True(identity.User.RequireUniqueEmail);
            await application.ShutdownAsync();
            Assert.Null(timer.GetValue(null));
        }
        finally
        {
            // The education switch and the snapshot store are process-wide statics. Restoring the
            // switch and restarting the store on the fixture's services keeps the other tests in
            // the collection working.
            RenraTiaEducationFeature.SetEnabled(true);
            LocalizationSnapshotStore.Start(_fixture.Services);
        }
    }

    [Fact]
    public void Setting_definitions_have_their_defaults()
    {
        var definitions = _fixture.Get<ISettingDefinitionManager>();
        Assert.Equal("1", definitions.Get("RenraTia.Login.CaptchaMode").DefaultValue);
        Assert.Equal("LN", definitions.Get("RenraTia.Tenant.Code.Prefix").DefaultValue);
        Assert.Equal("ByLesson", definitions.Get("RenraTia.Education.Consumption.DeductUnit").DefaultValue);
        Assert.True(definitions.Get("RenraTia.Invoice.Ocr.Engine").IsVisibleToClients);
        // These are the setting definitions' stored defaults, written as the strings "False". They
        // are separate from the IdentityOptions values checked in the first test.
        Assert.All(new[] { "RequireDigit", "RequireLowercase", "RequireUppercase", "RequireNonAlphanumeric" }, name =>
            Assert.Equal("False", definitions.Get("Abp.Identity.Password." + name).DefaultValue));
    }

    [Fact]
    public async Task The_ocr_gateway_key_is_stored_encrypted_and_read_back_plain()
    {
        const string name = "RenraTia.Invoice.Ocr.Gateway.ApiKey";
        // A fresh tenant id keeps any value stored by earlier runs or other tenants out of the
        // comparison.
        var tenantId = Guid.NewGuid();
        await _fixture.Get<ISettingManager>().SetForTenantAsync(tenantId, name, "key-123");
        // The store returns the raw persisted value, keyed by the Tenant provider name and the
        // tenant id as a string. Inequality shows the value is not kept as plain text.
        Assert.NotEqual("key-123", await _fixture.Get<ISettingStore>().GetOrNullAsync(name, SettingProviderNames.Tenant, tenantId.ToString()));
        // Reading through the setting manager goes through the definition's handling, which turns
        // the stored form back into "key-123".
        Assert.Equal("key-123", await _fixture.Get<ISettingManager>().GetOrNullForTenantAsync(tenantId, name));
    }

    [Fact]
    public async Task A_database_text_overrides_the_resource_once_the_snapshot_reloads()
    {
        var repository = _fixture.Get<IRepository<AppLocalizationText, Guid>>();
        var localizer = _fixture.Get<IStringLocalizer<RenraTiaResource>>();
        // The English UI culture makes the localizer look up the "en" text. Disposing the scope
        // restores the previous culture for later tests.
        using var culture = new CultureScope("en");
        // Before the insert, the localizer returns the key itself. This shows that no English text
        // exists for this name yet.
        Assert.Equal("Settings:LoginCaptchaMode", localizer["Settings:LoginCaptchaMode"].Value);

        var text = await repository.InsertAsync(new AppLocalizationText(Guid.NewGuid(), "RenraTia", "en", "Settings:LoginCaptchaMode", "Captcha mode"));
        try
        {
            // Invalidate only marks the snapshot stale. The reload finishes later, so the test
            // polls until the database text shows through.
            DatabaseLocalizationResourceContributor.Invalidate();
            await WaitForAsync(() => localizer["Settings:LoginCaptchaMode"].Value == "Captcha mode");
        }
        finally
        {
            // The row is deleted and the snapshot invalidated again so later tests see the
            // resource without this override.
            await repository.HardDeleteAsync(text);
            DatabaseLocalizationResourceContributor.Invalidate();
        }
    }

    [Fact]
    public async Task Language_list_comes_from_the_enabled_database_languages_or_the_configuration()
    {
        var repository = _fixture.Get<IRepository<AppLanguage, Guid>>();
        var provider = _fixture.Get<ILanguageProvider>();
        // The enabled list is captured before the insert. The expected count is that list plus the
        // inserted language, which the constructor creates enabled.
        var enabled = await repository.GetListAsync(x => x.IsEnabled);
        var added = await repository.InsertAsync(new AppLanguage(Guid.NewGuid(), "ja", "Ａ日本語"));
        try
        {
            DbLanguageProvider.Invalidate();
            var languages = await provider.GetLanguagesAsync();
            Assert.Equal(enabled.Count + 1, languages.Count);
            // The returned list must already be sorted by display name. The test compares it with
            // a sorted copy of itself.
            Assert.Equal(languages.OrderBy(x => x.DisplayName).Select(x => x.CultureName), languages.Select(x => x.CultureName));
            Assert.Contains(languages, x => x.CultureName == "ja");

            // IsEnabled is changed on the loaded instances with no update call. After the next
            // Invalidate, the provider sees every database language as disabled.
            foreach (var language in enabled.Append(added))
            {
                language.IsEnabled = false;
            }

            DbLanguageProvider.Invalidate();
            // With no enabled database language, the provider falls back to the configured
            // languages: exactly zh-Hans, then en, in that order.
            Assert.Equal(new[] { "zh-Hans", "en" }, (await provider.GetLanguagesAsync()).Select(x => x.CultureName));
        }
        finally
        {
            // Re-enabling the captured languages and invalidating once more returns the provider
            // to its state before the test.
            enabled.ForEach(x => x.IsEnabled = true);
            await repository.HardDeleteAsync(added);
            DbLanguageProvider.Invalidate();
        }
    }

    [Fact]
    public async Task Language_manager_validates_cultures_duplicates_the_count_limit_and_keeps_one_enabled()
    {
        var manager = _fixture.Get<LanguageManager>();
        var repository = _fixture.Get<IRepository<AppLanguage, Guid>>();
        // CreateAsync only builds the entity after its checks. The test inserts it itself so that
        // the duplicate check on the next call has a row to find.
        var created = await repository.InsertAsync(await manager.CreateAsync("fr", "Français"));
        var fillers = new System.Collections.Generic.List<AppLanguage>();
        try
        {
            Assert.Equal("RenraTia:Localization:LanguageAlreadyExists",
                (await Assert.ThrowsAsync<BusinessException>(() => manager.CreateAsync("fr", "Français"))).Code);
            Assert.Equal("RenraTia:Localization:InvalidCultureName",
                (await Assert.ThrowsAsync<BusinessException>(() => manager.CreateAsync("en_US!", "x"))).Code);

            // Every other enabled language is disabled, leaving the created one as the only
            // enabled entry. That is the case ValidateEnabledCountAsync must reject for its id.
            var others = (await repository.GetListAsync()).Where(x => x.IsEnabled && x.Id != created.Id).ToList();
            others.ForEach(x => x.IsEnabled = false);
            try
            {
                Assert.Equal("RenraTia:Localization:AtLeastOneEnabledLanguage",
                    (await Assert.ThrowsAsync<BusinessException>(() => manager.ValidateEnabledCountAsync(created.Id))).Code);
            }
            finally
            {
                // The inner finally re-enables the others before the count-limit part, whatever
                // the assertion's outcome.
                others.ForEach(x => x.IsEnabled = true);
            }

            // Disabled filler rows are added from .NET's specific cultures, skipping names already
            // stored, until the table holds 100 rows. Disabled rows still count, so creation must
            // then fail on the limit.
            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(x => x.Name))
            {
                if (await repository.GetCountAsync() >= 100)
                {
                    break;
                }

                if (!await repository.AnyAsync(x => x.CultureName == culture))
                {
                    fillers.Add(await repository.InsertAsync(new AppLanguage(Guid.NewGuid(), culture, culture, isEnabled: false)));
                }
            }

            Assert.Equal("RenraTia:Localization:LanguageCountExceeded",
                (await Assert.ThrowsAsync<BusinessException>(() => manager.CreateAsync("sw", "Kiswahili"))).Code);
        }
        finally
        {
            // Fillers and the created language are hard-deleted, so neither the count limit nor
            // the "fr" duplicate carries over to other tests.
            foreach (var language in fillers.Append(created))
            {
                await repository.HardDeleteAsync(language);
            }
        }
    }

    [Fact]
    public async Task Language_merger_appends_enabled_database_languages_once()
    {
        var repository = _fixture.Get<IRepository<AppLanguage, Guid>>();
        var options = _fixture.Get<IOptions<AbpLocalizationOptions>>().Value;
        var added = await repository.InsertAsync(new AppLanguage(Guid.NewGuid(), "ko", "한국어"));
        try
        {
            var merger = _fixture.Get<ILanguageRuntimeMerger>();
            // Calling the merge twice shows it is idempotent. The second call must not append "ko"
            // again, and the configured "en" entry is not duplicated either.
            await merger.MergeEnabledLanguagesAsync(_fixture.Services);
            await merger.MergeEnabledLanguagesAsync(_fixture.Services);
            Assert.Single(options.Languages, x => x.CultureName == "ko");
            Assert.Single(options.Languages, x => x.CultureName == "en");
        }
        finally
        {
            // The merged entry lives in the shared options list, and deleting the database row
            // does not remove it. It has to be taken out by hand.
            options.Languages.RemoveAll(x => x.CultureName == "ko");
            await repository.HardDeleteAsync(added);
        }
    }

    [Theory]
    [InlineData("RenraTia.Subjects.Create")]
    [InlineData("RenraTia.PublishingHouses.Edit")]
    [InlineData("RenraTia.Textbooks.Delete")]
    [InlineData("RenraTia.Volumes.Create")]
    [InlineData("RenraTia.Units.Delete")]
    public async Task Teaching_content_is_read_only_inside_a_tenant(string permission)
    {
        var checker = _fixture.Get<IPermissionChecker>();
        var manager = _fixture.Get<Volo.Abp.PermissionManagement.IPermissionManager>();
        var tenantId = Guid.NewGuid();
        // Inside the tenant scope, the role grant is stored for this tenant.
        using (_fixture.Tenant(tenantId))
        {
            await Volo.Abp.PermissionManagement.PermissionManagerExtensions.SetForRoleAsync(manager, "admin", permission, true);
            var principal = AdminPrincipal();
            // The grant is still refused, and the batch overload reports Prohibited rather than
            // Undefined. So a provider actively denies it instead of merely not granting it.
            Assert.False(await checker.IsGrantedAsync(principal, permission));
            Assert.Equal(PermissionGrantResult.Prohibited, (await checker.IsGrantedAsync(principal, new[] { permission })).Result[permission]);
        }

        // The same grant outside any tenant succeeds, showing the denial applies only inside a
        // tenant.
        await Volo.Abp.PermissionManagement.PermissionManagerExtensions.SetForRoleAsync(manager, "admin", permission, true);
        Assert.True(await checker.IsGrantedAsync(AdminPrincipal(), permission));
    }

    /// <summary>
    /// The principal carries only the admin role claim. Its non-empty authentication type makes the
    /// identity count as authenticated.
    /// </summary>
    private static System.Security.Claims.ClaimsPrincipal AdminPrincipal() =>
        new(new System.Security.Claims.ClaimsIdentity(new[] { new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Role, "admin") }, "test"));

    /// <summary>
    /// Polls up to 100 times, 50 ms apart, which is about five seconds. The final assertion makes a
    /// timeout fail the test instead of passing silently.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }

    private sealed class CultureScope : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so it captures the culture that
        /// was active before the scope changed it.
        /// </summary>
        private readonly CultureInfo _previous = CultureInfo.CurrentUICulture;

        public CultureScope(string name) => CultureInfo.CurrentUICulture = new CultureInfo(name);

        public void Dispose() => CultureInfo.CurrentUICulture = _previous;
    }
}

/*
 * Configures the domain layer at startup: it turns on multi-tenancy and reads the education flag,
 * the password, lockout and unique-email rules, the ID generator worker number and the tenant
 * domain settings from configuration. It also makes every localization resource and the language
 * list come from the database. ConfigureServices only registers options and services, and most
 * Configure delegates run later, when their options are first resolved, so configuration is read
 * at that point. The localization snapshot store starts once the service provider exists and stops
 * on shutdown.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Identity;
using RenraTia.Data;
using RenraTia.Localization;
using RenraTia.MultiTenancy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Volo.Abp;
using Volo.Abp.AuditLogging;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Data;
using Volo.Abp.Emailing;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.OpenIddict;
using Volo.Abp.PermissionManagement.Identity;
using Volo.Abp.PermissionManagement.OpenIddict;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;
using Yitter.IdGenerator;

namespace RenraTia;

/// <summary>
/// The listed modules are configured and initialized before this one, so their options and services
/// already exist when ConfigureServices runs.
/// </summary>
[DependsOn(
    typeof(RenraTiaDomainSharedModule),
    typeof(AbpAuditLoggingDomainModule),
    typeof(AbpCachingModule),
    typeof(AbpBackgroundJobsDomainModule),
    typeof(AbpFeatureManagementDomainModule),
    typeof(AbpPermissionManagementDomainIdentityModule),
    typeof(AbpPermissionManagementDomainOpenIddictModule),
    typeof(AbpSettingManagementDomainModule),
    typeof(AbpEmailingModule),
    typeof(AbpIdentityDomainModule),
    typeof(AbpOpenIddictDomainModule),
    typeof(AbpTenantManagementDomainModule),
    typeof(Volo.Abp.BlobStoring.Database.BlobStoringDatabaseDomainModule)
)]
public class RenraTiaDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpMultiTenancyOptions>(options =>
        {
            options.IsEnabled = true;
        });
        var configuration = context.Services.GetConfiguration();

        // A missing key leaves the education feature switched on.
        RenraTiaEducationFeature.SetEnabled(
            configuration.GetValue("RenraTia:Education:IsEnabled", true));

        var identitySection = configuration.GetSection("Identity");
        // Every value falls back to a default when its key is absent. An empty Identity section
        // therefore gives passwords of at least 6 characters with a digit, a lower and an upper
        // case letter and a symbol, lockout after 5 failed attempts for 10 minutes, and no
        // unique-email rule.
        context.Services.Configure<IdentityOptions>(options =>
        {
            var passwordSection = identitySection.GetSection("Password");
            options.Password.RequiredLength = passwordSection.GetValue("RequiredLength", 6);
            options.Password.RequireDigit = passwordSection.GetValue("RequireDigit", true);
            options.Password.RequireLowercase = passwordSection.GetValue("RequireLowercase", true);
            options.Password.RequireUppercase = passwordSection.GetValue("RequireUppercase", true);
            options.Password.RequireNonAlphanumeric = passwordSection.GetValue("RequireNonAlphanumeric", true);
            options.Password.RequiredUniqueChars = passwordSection.GetValue("RequiredUniqueChars", 1);
            var lockoutSection = identitySection.GetSection("Lockout");
            // The Enabled key only decides whether newly created users can be locked out at all.
            options.Lockout.AllowedForNewUsers = lockoutSection.GetValue("Enabled", true);
            options.Lockout.MaxFailedAccessAttempts =
                lockoutSection.GetValue("MaxFailedAccessAttempts", 5);
            options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(
                lockoutSection.GetValue("LockoutDurationMinutes", 10)
            );
            options.User.RequireUniqueEmail =
                identitySection.GetValue("User:RequireUniqueEmail", false);
        });

        // The worker number is narrowed to ushort, so it must lie within 0 to 65535 to keep its
        // value. This is a static, process-wide call made once here, before any ID is generated.
        YitIdHelper.SetIdGenerator(
            new IdGeneratorOptions((ushort)configuration.GetValue("Numbering:WorkerId", 1))
        );

        Configure<AbpSequentialGuidGeneratorOptions>(options =>
        {
            // Sequential GUIDs are ordered by their string form, so they sort in creation order
            // when stored or compared as text.
            options.DefaultSequentialGuidType = SequentialGuidType.SequentialAsString;
        });
        Configure<AbpPermissionOptions>(options =>
        {
            // Inserting at index 0 places this provider ahead of every provider already in the
            // list, so it is consulted first during permission checks.
            options.ValueProviders.Insert(0, typeof(ContentReadOnlyPermissionValueProvider));
        });
        Configure<TenantDomainSettings>(configuration.GetSection("TenantDomain"));
        Configure<AbpLocalizationOptions>(options =>
        {
            // Only resources already registered when this delegate runs are covered. The All check
            // stops a resource from getting a second database contributor.
            foreach (var resource in options.Resources.Values)
            {
                if (resource.Contributors.All(x => x is not DatabaseLocalizationResourceContributor))
                {
                    resource.Contributors.Add(new DatabaseLocalizationResourceContributor());
                }
            }
        });
        // Replace drops the existing ILanguageProvider registration, so the language list now
        // comes from DbLanguageProvider, created anew on each resolution.
        context.Services.Replace(ServiceDescriptor.Transient<ILanguageProvider, DbLanguageProvider>());
        // The demo seed adds its users to the tenant's static roles and hangs its campus under the
        // default unit tree, so it runs after every other seed contributor.
        PostConfigure<AbpDataSeedOptions>(options =>
        {
            options.Contributors.Remove(typeof(DemoDataSeedContributor));
            options.Contributors.Add(typeof(DemoDataSeedContributor));
        });
    }

    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        // Started here rather than in ConfigureServices because it needs the built service
        // provider.
        LocalizationSnapshotStore.Start(context.ServiceProvider);
        base.OnApplicationInitialization(context);
    }

    public override void OnApplicationShutdown(ApplicationShutdownContext context)
    {
        // Stopped before the base shutdown logic runs.
        LocalizationSnapshotStore.Stop();
        base.OnApplicationShutdown(context);
    }
}

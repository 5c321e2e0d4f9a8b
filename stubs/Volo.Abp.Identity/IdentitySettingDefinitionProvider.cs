/*
 * Stand-in for Volo.Abp.Identity's setting definitions: the Abp.Identity.* password, lockout and
 * sign-in settings with their defaults. It lives in the stand-ins' assembly, so it runs before the
 * application's definition providers, which may then read and change these definitions.
 */
using Volo.Abp.Settings;

namespace Volo.Abp.Identity;

public class IdentitySettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // Only these settings are defined. ABP also defines others, such as the organization-unit
        // membership limit, and gives each one a localized display name.
        context.Add(
            new SettingDefinition("Abp.Identity.Password.RequiredLength", "6", isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Password.RequiredUniqueChars", "1", isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Password.RequireNonAlphanumeric", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Password.RequireLowercase", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Password.RequireUppercase", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Password.RequireDigit", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Lockout.AllowedForNewUsers", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Lockout.LockoutDuration", "300", isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.Lockout.MaxFailedAccessAttempts", "5", isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.SignIn.RequireConfirmedEmail", false.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.SignIn.RequireConfirmedPhoneNumber", false.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.User.IsUserNameUpdateEnabled", true.ToString(), isVisibleToClients: true),
            new SettingDefinition("Abp.Identity.User.IsEmailUpdateEnabled", true.ToString(), isVisibleToClients: true));
    }
}

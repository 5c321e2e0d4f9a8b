/*
 * Changes the default values of ABP Identity's password-composition settings so that passwords
 * need no symbol, lowercase letter, uppercase letter or digit. Stored setting values still take
 * precedence, and length rules are untouched. Each setting is changed only if the context already
 * defines it, so a missing definition is skipped rather than failing.
 */
using Volo.Abp.Settings;

namespace RenraTia.Identity
{
    public class ChangeIdentityPasswordPolicySettingDefinitionProvider
        : SettingDefinitionProvider
    {
        public override void Define(ISettingDefinitionContext context)
        {
            var requireNonAlphanumeric =
                context.GetOrNull("Abp.Identity.Password.RequireNonAlphanumeric");

            if (requireNonAlphanumeric != null)
            {
                // false.ToString() yields "False", the string form in which setting values are
                // kept.
                requireNonAlphanumeric.DefaultValue = false.ToString();
            }

            var requireLowercase =
                context.GetOrNull("Abp.Identity.Password.RequireLowercase");

            if (requireLowercase != null)
            {
                requireLowercase.DefaultValue = false.ToString();
            }

            var requireUppercase =
                context.GetOrNull("Abp.Identity.Password.RequireUppercase");

            if (requireUppercase != null)
            {
                requireUppercase.DefaultValue = false.ToString();
            }

            var requireDigit =
                context.GetOrNull("Abp.Identity.Password.RequireDigit");

            if (requireDigit != null)
            {
                requireDigit.DefaultValue = false.ToString();
            }
        }
    }
}

/*
 * Stand-in for Volo.Abp.Security's module: takes the string encryption's default pass phrase from
 * configuration key "StringEncryption:DefaultPassPhrase" when it is set.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;

namespace Volo.Abp.Security;

public class AbpSecurityModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<AbpStringEncryptionOptions>(options =>
        {
            var passPhrase = configuration["StringEncryption:DefaultPassPhrase"];
            if (!string.IsNullOrWhiteSpace(passPhrase))
            {
                options.DefaultPassPhrase = passPhrase!;
            }
        });
    }
}

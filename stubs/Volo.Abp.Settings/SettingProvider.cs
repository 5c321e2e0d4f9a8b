/*
 * Stand-in for Volo.Abp.Settings' value lookup: ISettingProvider.GetOrNullAsync(name) answers with
 * the current tenant's stored value, then the global stored value, then the configuration value
 * ("Settings:<name>"), then the definition's default. A setting that is not inherited stops at the
 * tenant's value or the default while a tenant is current. Encrypted values are decrypted on read.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Security.Encryption;

namespace Volo.Abp.Settings;

/// <summary>The names of the levels a setting value is stored at.</summary>
public static class SettingProviderNames
{
    public const string Default = "D";
    public const string Configuration = "C";
    public const string Global = "G";
    public const string Tenant = "T";
}

/// <summary>Stored setting values by level (provider name) and key within the level (provider key).</summary>
public interface ISettingStore
{
    Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey);
}

public interface ISettingProvider
{
    Task<string?> GetOrNullAsync(string name);
}

public class SettingProvider : ISettingProvider, ITransientDependency
{
    private readonly ISettingDefinitionManager _definitionManager;
    private readonly ISettingStore _settingStore;
    private readonly ICurrentTenant _currentTenant;
    private readonly IConfiguration _configuration;
    private readonly IStringEncryptionService _encryptionService;

    public SettingProvider(
        ISettingDefinitionManager definitionManager,
        ISettingStore settingStore,
        ICurrentTenant currentTenant,
        IConfiguration configuration,
        IStringEncryptionService encryptionService)
    {
        _definitionManager = definitionManager;
        _settingStore = settingStore;
        _currentTenant = currentTenant;
        _configuration = configuration;
        _encryptionService = encryptionService;
    }

    public async Task<string?> GetOrNullAsync(string name)
    {
        var definition = _definitionManager.Get(name);

        string? stored = null;
        if (_currentTenant.Id.HasValue)
        {
            stored = await _settingStore.GetOrNullAsync(name, SettingProviderNames.Tenant, _currentTenant.Id.Value.ToString());
            if (stored == null && !definition.IsInherited)
            {
                return definition.DefaultValue;
            }
        }

        stored ??= await _settingStore.GetOrNullAsync(name, SettingProviderNames.Global, null);
        if (stored != null)
        {
            return definition.IsEncrypted ? _encryptionService.Decrypt(stored) : stored;
        }

        return _configuration["Settings:" + name] ?? definition.DefaultValue;
    }
}

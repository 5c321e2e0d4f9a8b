/*
 * Stand-in for Volo.Abp.SettingManagement: the in-memory store of setting values (one per
 * application, keyed by level and key within the level: "G" global, "T" + tenant id) that
 * ISettingProvider reads, and ISettingManager, which writes global and tenant values. Only defined
 * settings can be set; a null value removes the stored one; encrypted settings are stored
 * encrypted.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Domain;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Settings;

namespace Volo.Abp.SettingManagement;

public class InMemorySettingStore : ISettingStore, ISingletonDependency
{
    private readonly ConcurrentDictionary<(string Name, string ProviderName, string ProviderKey), string> _values = new();

    public Task<string?> GetOrNullAsync(string name, string providerName, string? providerKey) =>
        Task.FromResult(_values.TryGetValue((name, providerName, providerKey ?? string.Empty), out var value)
            ? value
            : null);

    public Task SetAsync(string name, string? value, string providerName, string? providerKey)
    {
        var key = (name, providerName, providerKey ?? string.Empty);
        if (value == null)
        {
            _values.TryRemove(key, out _);
        }
        else
        {
            _values[key] = value;
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// In ABP, ISettingManager itself gets and sets values by provider name and key, and the global and
/// tenant methods are extension methods over that. Here they are the whole interface, so user-level
/// ("U") values cannot be stored.
/// </summary>
public interface ISettingManager
{
    Task SetGlobalAsync(string name, string? value);

    Task SetForTenantAsync(Guid tenantId, string name, string? value);

    /// <summary>The stored global value, falling back to configuration and the default unless <paramref name="fallback"/> is false.</summary>
    Task<string?> GetOrNullGlobalAsync(string name, bool fallback = true);

    /// <summary>The tenant's stored value, falling back to the global chain unless <paramref name="fallback"/> is false.</summary>
    Task<string?> GetOrNullForTenantAsync(Guid tenantId, string name, bool fallback = true);
}

public class SettingManager : ISettingManager, ITransientDependency
{
    private readonly ISettingDefinitionManager _definitionManager;
    private readonly InMemorySettingStore _store;
    private readonly IStringEncryptionService _encryptionService;
    private readonly IConfiguration _configuration;

    public SettingManager(
        ISettingDefinitionManager definitionManager,
        InMemorySettingStore store,
        IStringEncryptionService encryptionService,
        IConfiguration configuration)
    {
        _definitionManager = definitionManager;
        _store = store;
        _encryptionService = encryptionService;
        _configuration = configuration;
    }

    public Task SetGlobalAsync(string name, string? value) =>
        SetAsync(name, value, SettingProviderNames.Global, null);

    public Task SetForTenantAsync(Guid tenantId, string name, string? value) =>
        SetAsync(name, value, SettingProviderNames.Tenant, tenantId.ToString());

    public async Task<string?> GetOrNullGlobalAsync(string name, bool fallback = true)
    {
        var definition = _definitionManager.Get(name);
        var value = await ReadAsync(definition, SettingProviderNames.Global, null);
        if (value != null || !fallback)
        {
            return value;
        }

        return _configuration["Settings:" + name] ?? definition.DefaultValue;
    }

    public async Task<string?> GetOrNullForTenantAsync(Guid tenantId, string name, bool fallback = true)
    {
        var definition = _definitionManager.Get(name);
        var value = await ReadAsync(definition, SettingProviderNames.Tenant, tenantId.ToString());
        if (value != null || !fallback)
        {
            return value;
        }

        return definition.IsInherited ? await GetOrNullGlobalAsync(name) : definition.DefaultValue;
    }

    protected virtual async Task SetAsync(string name, string? value, string providerName, string? providerKey)
    {
        var definition = _definitionManager.Get(name);
        if (value != null && definition.IsEncrypted)
        {
            value = _encryptionService.Encrypt(value);
        }

        await _store.SetAsync(name, value, providerName, providerKey);
    }

    private async Task<string?> ReadAsync(SettingDefinition definition, string providerName, string? providerKey)
    {
        var value = await _store.GetOrNullAsync(definition.Name, providerName, providerKey);
        return value != null && definition.IsEncrypted ? _encryptionService.Decrypt(value) : value;
    }
}

[DependsOn(typeof(AbpSettingsModule), typeof(AbpDddDomainModule))]
public class AbpSettingManagementDomainModule : AbpModule
{
}

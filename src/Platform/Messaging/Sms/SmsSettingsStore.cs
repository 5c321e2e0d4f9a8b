/*
 * Keeps the SMS options as one JSON string in a global ABP setting. It falls back to the
 * "RenraTia:Sms" configuration section when nothing usable is stored. The choice is all or
 * nothing: a stored object replaces the configured one entirely and is not merged with it.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform.Messaging.Sms;

public class SmsSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // No default value, so until SaveAsync writes something the setting reads as absent and
        // configuration is used.
        context.Add(new SettingDefinition(SmsSettingsStore.OptionsKey));
    }
}

public class SmsSettingsStore : DomainService
{
    public const string OptionsKey = "RenraTia.Sms.OptionsJson";
    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;
    private readonly IConfiguration _configuration;

    public SmsSettingsStore(ISettingProvider settingProvider, ISettingManager settingManager, IConfiguration configuration)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
        _configuration = configuration;
    }

    public SmsOptions GetConfigurationOptions() => _configuration.GetSection("RenraTia:Sms").Get<SmsOptions>() ?? new();

    public async Task<SmsOptions?> FindStoredAsync()
    {
        var json = await _settingProvider.GetOrNullAsync(OptionsKey);
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Malformed JSON is treated like no stored value, so sends fall back to configuration
        // instead of failing.
        try { return JsonSerializer.Deserialize<SmsOptions>(json); }
        catch (JsonException) { return null; }
    }

    public async Task<SmsOptions> GetEffectiveAsync() => await FindStoredAsync() ?? GetConfigurationOptions();

    public async Task SaveAsync(SmsOptions? options)
    {
        // Saving null writes an empty string, which FindStoredAsync treats as absent, so this
        // resets the effective options to configuration.
        if (options == null) { await _settingManager.SetGlobalAsync(OptionsKey, string.Empty); return; }
        var json = JsonSerializer.Serialize(options, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        });
        await _settingManager.SetGlobalAsync(OptionsKey, json);
    }
}

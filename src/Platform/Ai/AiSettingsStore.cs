/*
 * Resolves AI options from two sources: a JSON copy of AiOptions saved in one global ABP setting,
 * and the "RenraTia:AI" configuration section. A stored value replaces the configuration as a
 * whole and is not merged field by field, so a saved object without an ApiKey does not pick up the
 * configured one. Saving null, or stored JSON that is blank or malformed, returns control to the
 * configuration baseline.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;

namespace RenraTia.Platform.Ai;

public class AiSettingsStore : DomainService
{
    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;
    private readonly IConfiguration _configuration;

    public AiSettingsStore(
        ISettingProvider settingProvider,
        ISettingManager settingManager,
        IConfiguration configuration)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
        _configuration = configuration;
    }

    /// <summary>Configuration baseline from the "RenraTia:AI" section.</summary>
    public AiOptions GetConfigurationOptions() =>
        _configuration.GetSection("RenraTia:AI").Get<AiOptions>() ?? new AiOptions();

    /// <summary>Stored options; null when nothing has been saved or the stored value is unreadable.</summary>
    public async Task<AiOptions?> FindStoredAsync()
    {
        var raw = await _settingProvider.GetOrNullAsync(AiSettingNames.OptionsJson);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Malformed JSON is caught and treated as nothing stored; the literal JSON null also
        // deserializes to null and has the same effect.
        try { return JsonSerializer.Deserialize<AiOptions>(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>Effective options: stored ones if present, otherwise configuration.</summary>
    public async Task<AiOptions> GetEffectiveAsync() =>
        await FindStoredAsync() ?? GetConfigurationOptions();

    /// <summary>Saving null clears the stored value and falls back to configuration.</summary>
    public async Task SaveAsync(AiOptions? options)
    {
        if (options is null)
        {
            // An empty string is written instead of removing the setting; FindStoredAsync treats
            // it, like any blank value, as nothing stored.
            await _settingManager.SetGlobalAsync(AiSettingNames.OptionsJson, string.Empty);
            return;
        }

        // Null properties are omitted; on read they come back at their class defaults, which for
        // these nullable properties is null again.
        var json = JsonSerializer.Serialize(options,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        await _settingManager.SetGlobalAsync(AiSettingNames.OptionsJson, json);
    }
}

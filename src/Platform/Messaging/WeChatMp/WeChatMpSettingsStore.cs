/*
 * Reads and writes the WeChatMp channel options, which are kept as one JSON string in a global ABP
 * setting, with the RenraTia:WeChatMp configuration section as fallback. GetEffectiveAsync returns
 * the stored block whenever it exists and parses, otherwise the configuration, with no per-field
 * merging.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Domain.Services;
using Volo.Abp.SettingManagement;
using Volo.Abp.Settings;

namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>
/// WeChatMp 渠道配置存取。
/// 优先级:设置管理(ABP Settings 表)> appsettings 中的 RenraTia:WeChatMp 配置。
/// 配置项以单条 JSON 存储,保存时写入全局设置。
/// </summary>
public class WeChatMpSettingsStore : DomainService
{
    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;
    private readonly IConfiguration _configuration;

    public WeChatMpSettingsStore(
        ISettingProvider settingProvider,
        ISettingManager settingManager,
        IConfiguration configuration)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
        _configuration = configuration;
    }

    /// <summary>
    /// 仅读取 appsettings 中的 RenraTia:WeChatMp 静态配置。
    /// </summary>
    public WeChatMpOptions GetConfigurationOptions()
    {
        // A missing section yields empty options instead of null.
        return _configuration
                   .GetSection("RenraTia:WeChatMp")
                   .Get<WeChatMpOptions>()
               ?? new WeChatMpOptions();
    }

    /// <summary>
    /// 读取管理后台保存的配置;未保存时返回 null。
    /// </summary>
    public async Task<WeChatMpOptions?> FindStoredAsync()
    {
        var json = await _settingProvider.GetOrNullAsync(WeChatMpSettingNames.OptionsJson);
        // Blank or unparsable stored JSON is treated as not stored, so callers fall back to
        // configuration.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<WeChatMpOptions>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 发送侧读取的有效配置:设置表存在有效项即优先,否则回退 appsettings。
    /// </summary>
    public async Task<WeChatMpOptions> GetEffectiveAsync()
    {
        // A stored block wins whole: its blank fields are not filled from appsettings.
        return (await FindStoredAsync()) ?? GetConfigurationOptions();
    }

    /// <summary>
    /// 把配置以 JSON 形式写入全局设置;传 null 表示清空设置。
    /// </summary>
    public async Task SaveAsync(WeChatMpOptions? options)
    {
        if (options == null)
        {
            // Writing an empty string makes FindStoredAsync return null again.
            await _settingManager.SetGlobalAsync(WeChatMpSettingNames.OptionsJson, string.Empty);
            return;
        }

        // Null properties are left out, and the property names written match what FindStoredAsync
        // deserializes with default options.
        var json = JsonSerializer.Serialize(options, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        });
        await _settingManager.SetGlobalAsync(WeChatMpSettingNames.OptionsJson, json);
    }
}

/*
 * Registers the single setting key under which WeChatMpSettingsStore keeps all channel options as
 * one JSON string.
 */
using Volo.Abp.Settings;

namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>
/// WeChatMp 渠道设置项定义(整块 JSON 存储)。
/// </summary>
public class WeChatMpSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(
            new SettingDefinition(WeChatMpSettingNames.OptionsJson)
        );
    }
}

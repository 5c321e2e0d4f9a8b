/*
 * Registers the one setting in which AiSettingsStore keeps the whole AiOptions object as a JSON
 * string.
 */
using Volo.Abp.Settings;

namespace RenraTia.Platform.Ai;

public class AiSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        context.Add(new SettingDefinition(AiSettingNames.OptionsJson));
    }
}

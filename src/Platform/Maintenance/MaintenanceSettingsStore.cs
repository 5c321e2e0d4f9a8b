/*
 * Reads and writes maintenance mode as four global ABP string settings: an enabled flag, a
 * message, an expected end and allowed IPs. GetAsync assembles them into a MaintenanceState.
 * SaveAsync writes each one back, then stamps the operator and current clock time onto the state
 * object it was given. The message, end time and IP list are kept as raw text and are not parsed
 * or validated here.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Settings;
using Volo.Abp.SettingManagement;
using Volo.Abp.Timing;

namespace RenraTia.Platform.Maintenance;

public class MaintenanceSettingDefinitionProvider : SettingDefinitionProvider
{
    public override void Define(ISettingDefinitionContext context)
    {
        // The "false" default keeps maintenance off until it is saved otherwise. The other three
        // settings have no default.
        context.Add(new SettingDefinition(MaintenanceSettingsStore.EnabledKey, "false"));
        context.Add(new SettingDefinition(MaintenanceSettingsStore.MessageKey));
        context.Add(new SettingDefinition(MaintenanceSettingsStore.ExpectedEndKey));
        context.Add(new SettingDefinition(MaintenanceSettingsStore.AllowedIpsKey));
    }
}

public class MaintenanceSettingsStore : DomainService
{
    public const string EnabledKey = "RenraTia.Maintenance.Enabled";
    public const string MessageKey = "RenraTia.Maintenance.Message";
    public const string ExpectedEndKey = "RenraTia.Maintenance.ExpectedEnd";
    public const string AllowedIpsKey = "RenraTia.Maintenance.AllowedIps";

    private readonly ISettingProvider _settingProvider;
    private readonly ISettingManager _settingManager;
    private readonly IClock _clock;

    public MaintenanceSettingsStore(ISettingProvider settingProvider, ISettingManager settingManager, IClock clock)
    {
        _settingProvider = settingProvider;
        _settingManager = settingManager;
        _clock = clock;
    }

    public async Task<MaintenanceState> GetAsync()
    {
        // Only the text "true", in any case, enables maintenance. Any other value, including a
        // blank or missing one, means off.
        var enabled = string.Equals(await _settingProvider.GetOrNullAsync(EnabledKey), "true", StringComparison.OrdinalIgnoreCase);
        return new MaintenanceState
        {
            Enabled = enabled,
            Message = await _settingProvider.GetOrNullAsync(MessageKey),
            ExpectedEnd = await _settingProvider.GetOrNullAsync(ExpectedEndKey),
            AllowedIps = await _settingProvider.GetOrNullAsync(AllowedIpsKey)
        };
    }

    public async Task SaveAsync(MaintenanceState state, string operatorName)
    {
        await _settingManager.SetGlobalAsync(EnabledKey, state.Enabled ? "true" : "false");
        // Null values are written as empty strings because settings are stored as text.
        await _settingManager.SetGlobalAsync(MessageKey, state.Message ?? string.Empty);
        await _settingManager.SetGlobalAsync(ExpectedEndKey, state.ExpectedEnd ?? string.Empty);
        await _settingManager.SetGlobalAsync(AllowedIpsKey, state.AllowedIps ?? string.Empty);

        // These two fields are set only on the passed object. They aren't among the settings
        // written above, so GetAsync never returns them.
        state.UpdatedBy = operatorName;
        state.UpdatedAt = _clock.Now;
    }
}

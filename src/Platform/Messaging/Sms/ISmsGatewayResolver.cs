/*
 * Picks the SMS gateway for the current settings. Options are reread on every call, from stored
 * settings first and from configuration otherwise. The gateway whose ProviderName matches
 * Provider, ignoring case, is returned only if it reports itself configured. A blank provider, an
 * unknown name or an incomplete configuration all yield null, so callers must handle having no
 * gateway.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

public class SmsSendRequest
{
    public string Phone { get; set; } = null!;
    public string Content { get; set; } = null!;
    public string? TemplateCode { get; set; }
}

public class SmsGatewayResolver : ISmsGatewayResolver, ITransientDependency
{
    private readonly SmsSettingsStore _settingsStore;
    private readonly System.Collections.Generic.IEnumerable<ISmsGateway> _gateways;

    public SmsGatewayResolver(SmsSettingsStore settingsStore, System.Collections.Generic.IEnumerable<ISmsGateway> gateways)
    {
        _settingsStore = settingsStore;
        _gateways = gateways;
    }

    public async Task<SmsOptions> GetOptionsAsync() => await _settingsStore.GetEffectiveAsync();

    public async Task<ISmsGateway?> ResolveAsync()
    {
        var options = await GetOptionsAsync();
        if (string.IsNullOrWhiteSpace(options.Provider)) return null;
        foreach (var gateway in _gateways)
        {
            if (string.Equals(gateway.ProviderName, options.Provider, System.StringComparison.OrdinalIgnoreCase))
                return gateway.IsConfigured(options) ? gateway : null; // 匹配到网关但配置不全时视为不可用
        }
        return null;
    }
}

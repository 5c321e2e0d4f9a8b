/*
 * Delivers a WeChatMp channel message as one official account template message to the OpenID in
 * context.Receiver. Options come from WeChatMpSettingsStore. A JSON object in Content supplies the
 * template data and may override the template id and click url, while plain text is wrapped into a
 * minimal data object. Sending goes through WeChatMpClient.SendTemplateAsync, and a result with a
 * non-zero errcode becomes a BusinessException.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>
/// WeChatMp 渠道的消息发送器:以 <see cref="MessageSendingContext.Content"/> 作为模板消息的 data,
/// 接收者为 OpenID。
///
/// Content 为 JSON 对象时,其中的 "template_id" / "url" 覆盖默认模板ID与跳转链接;
/// Content 不是 JSON 时,构造仅含 first / remark 的最简 data。
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class WeChatMpMessageSender : IMessageSender, ITransientDependency
{
    private readonly WeChatMpSettingsStore _settingsStore;
    private readonly WeChatMpClient _client;
    private readonly IConfiguration _configuration;

    public WeChatMpMessageSender(
        WeChatMpSettingsStore settingsStore,
        WeChatMpClient client,
        IConfiguration configuration)
    {
        _settingsStore = settingsStore;
        _client = client;
        _configuration = configuration;
    }

    public MessageChannel Channel => MessageChannel.WeChatMp;

    public async Task<bool> IsConfiguredAsync()
    {
        // A stored AppId with a blank AppSecret reports not configured.
        var options = await GetOptionsAsync();
        return !options.AppId.IsNullOrWhiteSpace() && !options.AppSecret.IsNullOrWhiteSpace();
    }

    public async Task SendAsync(MessageSendingContext context)
    {
        var options = await GetOptionsAsync();
        if (options.AppId.IsNullOrWhiteSpace() || options.AppSecret.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:WeChatMpNotConfigured");
        }

        // Defaults from the options apply unless Content overrides them below.
        var templateId = options.DefaultTemplateId;
        var dataJson = context.Content ?? string.Empty;
        string? url = options.DefaultUrl;

        // 尝试从 Content(JSON)中解析模板ID/URL
        var trimmed = dataJson.TrimStart();
        // Only Content starting with '{' is examined, and its whole object, template_id and url
        // keys included, is still sent as the data. Text starting with '{' that fails to parse
        // keeps the defaults and is passed on unchanged, where SendTemplateAsync rejects it as
        // invalid data.
        if (trimmed.StartsWith("{"))
        {
            try
            {
                using var doc = JsonDocument.Parse(trimmed);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    if (root.TryGetProperty("template_id", out var tidEl))
                    {
                        var overrideTemplateId = tidEl.GetString();
                        if (!string.IsNullOrEmpty(overrideTemplateId))
                        {
                            templateId = overrideTemplateId;
                        }
                    }
                    if (root.TryGetProperty("url", out var urlEl))
                    {
                        var overrideUrl = urlEl.GetString();
                        if (!string.IsNullOrEmpty(overrideUrl))
                        {
                            url = overrideUrl;
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // Content 不是合法 JSON,按普通文本兜底
            }
        }

        // The check runs after the Content override, so a template_id in Content satisfies it even
        // without a default.
        if (templateId.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:WeChatMpNoTemplate")
                .WithData("TemplateCode", context.TemplateCode ?? "-");
        }

        // 如果 Content 不是 JSON,兜底构造最简 data
        if (!trimmed.StartsWith("{"))
        {
            // For Content "Exam tomorrow" with Subject "Reminder", data becomes
            // {"first":{"value":"Reminder"},"remark":{"value":"Exam tomorrow"}}; a null Subject
            // uses a fixed default title.
            dataJson = JsonSerializer.Serialize(new
            {
                first = new { value = context.Subject ?? "通知" },
                remark = new { value = context.Content ?? string.Empty }
            });
        }

        var result = await _client.SendTemplateAsync(options, context.Receiver, templateId, dataJson, url);
        if (!result.Success)
        {
            throw new BusinessException("RenraTia:WeChatMpSendFailed")
                .WithData("Detail", $"errcode={result.ErrCode}, errmsg={result.ErrMsg}");
        }
    }

    /// <summary>The stored options, falling back to appsettings only when the stored AppId is blank.</summary>
    private async Task<WeChatMpOptions> GetOptionsAsync()
    {
        var options = await _settingsStore.GetEffectiveAsync();
        return options.AppId.IsNullOrWhiteSpace() ? _settingsStore.GetConfigurationOptions() : options;
    }
}

/*
 * Posts each message as JSON to the configured endpoint. The body carries the phone, rendered
 * content, template code, sign and API key, and a non-blank API key is also sent as an X-Api-Key
 * header. Any 2xx status counts as success and the body is not read. Any other status throws a
 * BusinessException with the status code and at most 500 characters of the response body.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>HTTP 短信网关：把手机号 + 已渲染内容 POST 到配置的 Endpoint。
/// 请求体：{ "phone": "...", "content": "...", "templateCode": "...", "sign": "...", "apiKey": "..." }。</summary>
[ExposeServices(typeof(ISmsGateway))]
public class HttpSmsGateway : ISmsGateway, ITransientDependency
{
    public const string Name = "Http";

    /// <summary>
    /// Static, so every transient instance reuses one client. The 15-second timeout applies to
    /// every send, and a send that runs past it throws instead of waiting.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public string ProviderName => Name;

    public bool IsConfigured(SmsOptions options) => !string.IsNullOrWhiteSpace(options.Endpoint);

    public async Task SendAsync(SmsOptions options, SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        // Checked again here because SendAsync can be called without first going through
        // IsConfigured.
        if (string.IsNullOrWhiteSpace(options.Endpoint))
        {
            throw new BusinessException("RenraTia:SmsGatewayNotConfigured");
        }

        var payload = new { phone = request.Phone, content = request.Content, templateCode = request.TemplateCode, sign = options.Sign, apiKey = options.ApiKey };
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, options.Endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrWhiteSpace(options.ApiKey))
        {
            httpRequest.Headers.TryAddWithoutValidation("X-Api-Key", options.ApiKey);
        }

        using var response = await HttpClient.SendAsync(httpRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Example: a 2000-character error page is cut to its first 500 characters so the
            // exception data stays bounded.
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("StatusCode", (int)response.StatusCode)
                .WithData("Response", body.Length > 500 ? body[..500] : body);
        }
    }
}

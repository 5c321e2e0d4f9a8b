/*
 * Posts a message as markdown to a chat-bot webhook and treats anything but an HTTP success with
 * errcode 0 in the body as a failure. The configured webhook URL marks the channel as configured
 * and is also the default target. A receiver that looks like a URL replaces it only when it shares
 * that URL's scheme, host and port. A single static HttpClient with a 15 second timeout is shared
 * by all instances.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging;

/// <summary>
/// 企业微信机器人 Webhook 发件通道。未配置 WebhookUrl 时消息会被标记为已跳过。
/// </summary>
[ExposeServices(typeof(IMessageSender))]
public class WeComMessageSender : IMessageSender, ITransientDependency
{
    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private readonly IConfiguration _configuration;

    public WeComMessageSender(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public MessageChannel Channel => MessageChannel.WeCom;

    public Task<bool> IsConfiguredAsync()
    {
        return Task.FromResult(
            !string.IsNullOrWhiteSpace(_configuration["RenraTia:WeCom:WebhookUrl"]));
    }

    public async Task SendAsync(MessageSendingContext context)
    {
        // Prefer the per-message receiver when it is a Webhook URL on the same
        // scheme, host and port as the configured Webhook,
        // falling back to the global configuration.
        var url = context.Receiver;
        var configuredUrl = _configuration["RenraTia:WeCom:WebhookUrl"];
        // Receivers that are blank or do not start with "http" fall back to the configured URL, so
        // a non-URL receiver is not an error. Example: receiver "ops-team" posts to the configured
        // webhook, while a URL on a different host throws WeComError.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            url = configuredUrl;
        }
        else if (!HasSameOrigin(url, configuredUrl))
        {
            throw new BusinessException("RenraTia:WeComError")
                .WithData("Receiver", url);
        }

        // Reached only when the fallback is blank too, which IsConfiguredAsync normally rules out
        // before SendAsync runs.
        if (string.IsNullOrWhiteSpace(url))
        {
            throw new BusinessException("RenraTia:WeComNotConfigured");
        }

        // A non-blank subject becomes a bold first line; subject "Hi" with body "x" gives
        // "**Hi**\nx".
        var content = string.IsNullOrWhiteSpace(context.Subject)
            ? context.Content
            : "**" + context.Subject + "**\n" + context.Content;

        var body = new
        {
            msgtype = "markdown",
            markdown = new { content }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json")
        };

        using var response = await HttpClient.SendAsync(request);
        var responseText = await response.Content.ReadAsStringAsync();

        // HTTP failures and API-level failures both throw WeComError with the status code and raw
        // response, so both lead to a retry.
        if (!response.IsSuccessStatusCode)
        {
            throw new BusinessException("RenraTia:WeComError")
                .WithData("StatusCode", (int)response.StatusCode)
                .WithData("Response", responseText);
        }

        // 企业微信 Webhook 返回 { "errcode": 0, "errmsg": "ok" }
        if (!responseText.Contains("\"errcode\":0") && !responseText.Contains("\"errcode\": 0"))
        {
            throw new BusinessException("RenraTia:WeComError")
                .WithData("StatusCode", (int)response.StatusCode)
                .WithData("Response", responseText);
        }
    }

    private static bool HasSameOrigin(string url, string? baseUrl)
    {
        // Both URLs must parse as absolute, so a missing or unparsable configured URL rejects
        // every URL receiver. Default ports resolve to numbers, so https with and without :443
        // match.
        return Uri.TryCreate(url, UriKind.Absolute, out var target)
               && Uri.TryCreate(baseUrl, UriKind.Absolute, out var configured)
               && string.Equals(target.Scheme, configured.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(target.Host, configured.Host, StringComparison.OrdinalIgnoreCase)
               && target.Port == configured.Port;
    }
}

/*
 * Captures outgoing text messages instead of sending them. Each send serializes the phone,
 * template code and content into one JSON line and appends it to a capture file, then logs the
 * capture. The path comes from CapturedFilePath, falling back to Logs/sms-outbox.log, and relative
 * paths are resolved against the process's current directory.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>开发联调用 SMS：不真实发送，把每条短信追加到文件（换行 JSON）。</summary>
[ExposeServices(typeof(ISmsGateway))]
public class DevFileSmsGateway : ISmsGateway, ITransientDependency
{
    public const string Name = "Dev";
    private readonly ILogger<DevFileSmsGateway> _logger;

    public DevFileSmsGateway(ILogger<DevFileSmsGateway> logger) => _logger = logger;

    public string ProviderName => Name;

    public bool IsConfigured(SmsOptions options) => true; // 开发短信始终可用

    public async Task SendAsync(SmsOptions options, SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(options.CapturedFilePath) ? "Logs/sms-outbox.log" : options.CapturedFilePath;
        if (!Path.IsPathRooted(path)) path = Path.Combine(Directory.GetCurrentDirectory(), path);
        var dir = Path.GetDirectoryName(path);
        // The directory is created on every send, so a fresh environment needs no setup before the
        // first message is captured.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var line = JsonSerializer.Serialize(new
        {
            time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
            provider = Name, phone = request.Phone, templateCode = request.TemplateCode, content = request.Content
        }, JsonOptions);
        // The lock is taken only around the append, so the serialization above can run in
        // parallel.
        await FileLock.WaitAsync(cancellationToken);
        try { await File.AppendAllTextAsync(path, line + Environment.NewLine, Utf8NoBom, cancellationToken); }
        finally { FileLock.Release(); }
        _logger.LogInformation("[SMS-DEV] 已捕获短信（未真实发送）：{Phone} / {Template}", request.Phone, request.TemplateCode);
    }

    /// <summary>
    /// Static, so one single-slot semaphore is shared by every transient instance and concurrent
    /// sends in one process never interleave their lines.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private static readonly System.Text.Encoding Utf8NoBom = new System.Text.UTF8Encoding(false);
    private static readonly JsonSerializerOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

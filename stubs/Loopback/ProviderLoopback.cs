/*
 * Loopback stand-in for the providers that can't be reached from here: the SMS APIs (Aliyun
 * SendSms RPC, Tencent Cloud SendSms TC3, a generic HTTP SMS endpoint), the WeCom group-bot webhook
 * and an SMTP server. An HttpListener on 127.0.0.1 tells the HTTP callers apart by what they send
 * (Tencent: X-TC-Action header; Aliyun: form body; WeCom: /cgi-bin/webhook/send; else generic SMS),
 * checks required fields and signatures, records each request and answers in the provider's form.
 * A minimal SMTP listener on 127.0.0.1 takes mails through EHLO/MAIL/RCPT/DATA and records them.
 * Tests start it on free ports and point the code's own options at HttpUrl and SmtpPort.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Stubs.Loopback;

/// <summary>One HTTP request the stand-in received, with the provider it was read as and whether it was accepted.</summary>
public record LoopbackRequest(string Provider, string Method, string PathAndQuery, IReadOnlyDictionary<string, string> Headers, string Body, bool Accepted, string Answer);

/// <summary>One mail the SMTP listener received: envelope, headers and the decoded body.</summary>
public record LoopbackMail(string From, IReadOnlyList<string> To, string Subject, string Body, string Raw);

/// <summary>
/// Runs HTTP and SMTP listeners on loopback ports that imitate SMS, webhook and mail providers.
/// Each HTTP request is routed by header, path or content type to one checker, recorded in Requests
/// with the verdict, and answered in that provider's JSON. Each SMTP session is walked through its
/// commands, and finished mails land in Mails.
/// </summary>
public sealed class ProviderLoopback : IAsyncDisposable
{
    private readonly HttpListener _http = new();
    private readonly TcpListener _smtp = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<LoopbackRequest> _requests = new();
    private readonly ConcurrentQueue<LoopbackMail> _mails = new();

    /// <summary>Aliyun AccessKeyId and secret the stand-in knows; other key ids are refused.</summary>
    public string AliyunAccessKeyId { get; set; } = "loopback-aliyun-key";
    public string AliyunAccessKeySecret { get; set; } = "loopback-aliyun-secret";
    /// <summary>Tencent SecretId and SecretKey the stand-in knows.</summary>
    public string TencentSecretId { get; set; } = "loopback-tencent-id";
    public string TencentSecretKey { get; set; } = "loopback-tencent-key";
    /// <summary>X-Api-Key the generic HTTP SMS endpoint requires; null accepts requests without one.</summary>
    public string? HttpApiKey { get; set; } = "loopback-api-key";
    /// <summary>The webhook key the WeCom endpoint accepts (?key=…).</summary>
    public string WeComKey { get; set; } = "loopback-wecom-key";

    public string HttpUrl { get; }
    public int SmtpPort { get; }
    public string WeComWebhookUrl => HttpUrl + "cgi-bin/webhook/send?key=" + WeComKey;

    public IReadOnlyList<LoopbackRequest> Requests => _requests.ToList();
    public IReadOnlyList<LoopbackMail> Mails => _mails.ToList();

    private ProviderLoopback()
    {
        _smtp.Start();
        SmtpPort = ((IPEndPoint)_smtp.LocalEndpoint).Port;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var httpPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpUrl = $"http://127.0.0.1:{httpPort}/";
        _http.Prefixes.Add(HttpUrl);
        _http.Start();
        _ = Task.Run(HttpLoopAsync);
        _ = Task.Run(SmtpLoopAsync);
    }

    public static ProviderLoopback Start() => new();

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _http.Close();
        _smtp.Stop();
        return ValueTask.CompletedTask;
    }

    // ---------------------------------------------------------------- HTTP

    private async Task HttpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleHttpAsync(context));
        }
    }

    private async Task HandleHttpAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync();
        }

        var headers = request.Headers.AllKeys.Where(k => k != null)
            .ToDictionary(k => k!, k => request.Headers[k] ?? "", StringComparer.OrdinalIgnoreCase);
        var path = request.Url!.AbsolutePath;
        (string Provider, int Status, string Answer, bool Accepted) outcome;
        try
        {
            outcome = headers.ContainsKey("X-TC-Action") ? Tencent(request, headers, body)
                : path.StartsWith("/cgi-bin/webhook/send") ? WeCom(request, body)
                : (request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded") ? Aliyun(body)
                : HttpSms(headers, body);
        }
        catch (JsonException ex)
        {
            outcome = ("Unknown", 400, JsonSerializer.Serialize(new { error = "malformed JSON: " + ex.Message }), false);
        }

        _requests.Enqueue(new LoopbackRequest(outcome.Provider, request.HttpMethod, request.Url.PathAndQuery, headers, body, outcome.Accepted, outcome.Answer));
        var bytes = Encoding.UTF8.GetBytes(outcome.Answer);
        context.Response.StatusCode = outcome.Status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// Only a form-encoded body signed for POST is read here. The Aliyun RPC service also takes GET
    /// requests and rejects stale Timestamp values and reused SignatureNonce values; this stub
    /// checks neither.
    /// </summary>
    private (string, int, string, bool) Aliyun(string body)
    {
        const string provider = "Aliyun";
        var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "", StringComparer.Ordinal);
        string Answer(string code, string message) =>
            JsonSerializer.Serialize(new { RequestId = Guid.NewGuid().ToString(), Code = code, Message = message });

        foreach (var name in new[] { "AccessKeyId", "Action", "Format", "SignatureMethod", "SignatureNonce", "SignatureVersion", "Timestamp", "Version", "Signature", "PhoneNumbers", "SignName", "TemplateCode" })
        {
            if (!form.TryGetValue(name, out var value) || value.Length == 0)
            {
                return (provider, 400, Answer("Missing" + name, $"{name} is mandatory for this action."), false);
            }
        }

        if (form["Action"] != "SendSms" || form["Version"] != "2017-05-25" || form["SignatureMethod"] != "HMAC-SHA1")
        {
            return (provider, 400, Answer("InvalidParameter", "Action, Version or SignatureMethod not supported."), false);
        }

        if (form["AccessKeyId"] != AliyunAccessKeyId)
        {
            return (provider, 404, Answer("InvalidAccessKeyId.NotFound", "Specified access key is not found."), false);
        }

        var canonical = string.Join("&", form.Where(kv => kv.Key != "Signature")
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => AliyunEncode(kv.Key) + "=" + AliyunEncode(kv.Value)));
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(AliyunAccessKeySecret + "&"));
        var expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("POST&%2F&" + AliyunEncode(canonical))));
        if (expected != form["Signature"])
        {
            return (provider, 400, Answer("SignatureDoesNotMatch", "Specified signature is not matched with our calculation."), false);
        }

        if (form.TryGetValue("TemplateParam", out var templateParam) && templateParam.Length > 0)
        {
            try { using var _ = JsonDocument.Parse(templateParam); }
            catch (JsonException) { return (provider, 200, Answer("isv.INVALID_JSON_PARAM", "JSON parameter is invalid."), false); }
        }

        if (!form["PhoneNumbers"].Split(',').All(p => p.Length > 0 && p.All(char.IsDigit)))
        {
            return (provider, 200, Answer("isv.MOBILE_NUMBER_ILLEGAL", "Illegal mobile number."), false);
        }

        return (provider, 200, JsonSerializer.Serialize(new { RequestId = Guid.NewGuid().ToString(), Code = "OK", Message = "OK", BizId = Guid.NewGuid().ToString("N") }), true);
    }

    private static string AliyunEncode(string value)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value))
        {
            if (b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z' or >= (byte)'0' and <= (byte)'9'
                || b == '-' || b == '_' || b == '.' || b == '~')
            {
                sb.Append((char)b);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return sb.ToString();
    }

    private (string, int, string, bool) Tencent(HttpListenerRequest request, IReadOnlyDictionary<string, string> headers, string body)
    {
        const string provider = "Tencent";
        string Error(string code, string message) =>
            JsonSerializer.Serialize(new { Response = new { Error = new { Code = code, Message = message }, RequestId = Guid.NewGuid().ToString() } });

        headers.TryGetValue("X-TC-Timestamp", out var timestampText);
        headers.TryGetValue("Authorization", out var authorization);
        if (headers["X-TC-Action"] != "SendSms" || !headers.TryGetValue("X-TC-Version", out var version) || version != "2021-01-11")
        {
            return (provider, 200, Error("InvalidAction", "The action or version is not supported."), false);
        }

        if (!long.TryParse(timestampText, out var timestamp) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
        {
            return (provider, 200, Error("AuthFailure.SignatureExpire", "Request timestamp missing or out of range."), false);
        }

        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The Authorization value must match exactly, with SignedHeaders fixed to
        // content-type;host. Tencent Cloud's TC3 scheme also accepts requests that sign further
        // headers, which this stub refuses.
        var prefix = $"TC3-HMAC-SHA256 Credential={TencentSecretId}/{date}/sms/tc3_request, SignedHeaders=content-type;host, Signature=";
        if (authorization == null || !authorization.StartsWith("TC3-HMAC-SHA256 Credential=" + TencentSecretId + "/"))
        {
            return (provider, 200, Error("AuthFailure.SecretIdNotFound", "The SecretId is not found."), false);
        }

        var canonicalRequest = $"POST\n{request.Url!.AbsolutePath}\n{request.Url.Query.TrimStart('?')}\ncontent-type:{request.ContentType}\nhost:{request.Url.Host}\n\ncontent-type;host\n" + Sha256Hex(body);
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{date}/sms/tc3_request\n{Sha256Hex(canonicalRequest)}";
        var key = Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("TC3" + TencentSecretKey), date), "sms"), "tc3_request");
        if (authorization != prefix + Convert.ToHexString(Hmac(key, stringToSign)).ToLowerInvariant())
        {
            return (provider, 200, Error("AuthFailure.SignatureFailure", "The provided credentials could not be validated."), false);
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        foreach (var name in new[] { "PhoneNumberSet", "SmsSdkAppId", "SignName", "TemplateId" })
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null || value.ToString().Length == 0)
            {
                return (provider, 200, Error("MissingParameter", $"The request is missing a required parameter `{name}`."), false);
            }
        }

        var statuses = root.GetProperty("PhoneNumberSet").EnumerateArray().Select(p => p.GetString() ?? "").Select(phone =>
        {
            var valid = phone.StartsWith("+") && phone.Length > 4 && phone[1..].All(char.IsDigit);
            return new
            {
                SerialNo = valid ? Guid.NewGuid().ToString("N") : "",
                PhoneNumber = phone,
                Fee = valid ? 1 : 0,
                SessionContext = "",
                Code = valid ? "Ok" : "InvalidParameterValue.IncorrectPhoneNumber",
                Message = valid ? "send success" : "Incorrect phone number.",
                IsoCode = ""
            };
        }).ToList();
        var answer = JsonSerializer.Serialize(new { Response = new { SendStatusSet = statuses, RequestId = Guid.NewGuid().ToString() } });
        return (provider, 200, answer, statuses.Count > 0 && statuses.All(s => s.Code == "Ok"));
    }

    private static string Sha256Hex(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static byte[] Hmac(byte[] key, string text)
    {
        using var mac = new HMACSHA256(key);
        return mac.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    private (string, int, string, bool) HttpSms(IReadOnlyDictionary<string, string> headers, string body)
    {
        const string provider = "Http";
        if (HttpApiKey != null && (!headers.TryGetValue("X-Api-Key", out var apiKey) || apiKey != HttpApiKey))
        {
            return (provider, 401, JsonSerializer.Serialize(new { error = "invalid api key" }), false);
        }

        using var doc = JsonDocument.Parse(body);
        foreach (var name in new[] { "phone", "content" })
        {
            if (!doc.RootElement.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || value.GetString()!.Length == 0)
            {
                return (provider, 400, JsonSerializer.Serialize(new { error = name + " is required" }), false);
            }
        }

        return (provider, 200, JsonSerializer.Serialize(new { ok = true, id = Guid.NewGuid().ToString("N") }), true);
    }

    private (string, int, string, bool) WeCom(HttpListenerRequest request, string body)
    {
        const string provider = "WeCom";
        string Answer(int code, string message) => JsonSerializer.Serialize(new { errcode = code, errmsg = message });
        if (request.HttpMethod != "POST" || request.QueryString["key"] != WeComKey)
        {
            return (provider, 200, Answer(93000, "invalid webhook url"), false);
        }

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        // Only text and markdown pass. The WeCom group-bot webhook also takes other message types,
        // such as image, news and file, which get 40008 here.
        if (!root.TryGetProperty("msgtype", out var msgType) || msgType.GetString() is not ("text" or "markdown"))
        {
            return (provider, 200, Answer(40008, "invalid message type"), false);
        }

        if (!root.TryGetProperty(msgType.GetString()!, out var message) || !message.TryGetProperty("content", out var content)
            || content.ValueKind != JsonValueKind.String || content.GetString()!.Length == 0)
        {
            return (provider, 200, Answer(44004, "empty content"), false);
        }

        // One 4096-byte limit is applied to both types, whereas the WeCom webhook caps text
        // content at 2048 bytes and markdown at 4096.
        if (Encoding.UTF8.GetByteCount(content.GetString()!) > 4096)
        {
            return (provider, 200, Answer(40058, "markdown.content exceed max length 4096"), false);
        }

        return (provider, 200, Answer(0, "ok"), true);
    }

    // ---------------------------------------------------------------- SMTP

    private async Task SmtpLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _smtp.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleSmtpAsync(client));
        }
    }

    private async Task HandleSmtpAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.UTF8);
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
        string? from = null;
        var to = new List<string>();
        var helo = false;
        await writer.WriteLineAsync("220 127.0.0.1 loopback SMTP ready");
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            switch (verb)
            {
                case "EHLO":
                case "HELO":
                    helo = true;
                    await writer.WriteLineAsync(verb == "EHLO" ? "250-127.0.0.1\r\n250 8BITMIME" : "250 127.0.0.1");
                    break;
                case "MAIL":
                    from = Address(line, "MAIL FROM:");
                    await writer.WriteLineAsync(!helo ? "503 Send EHLO first" : from == null ? "501 Bad sender address" : "250 OK");
                    if (!helo) from = null;
                    break;
                case "RCPT":
                    var rcpt = Address(line, "RCPT TO:");
                    if (from == null) { await writer.WriteLineAsync("503 Need MAIL before RCPT"); break; }
                    if (rcpt == null) { await writer.WriteLineAsync("501 Bad recipient address"); break; }
                    to.Add(rcpt);
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "DATA":
                    if (from == null || to.Count == 0) { await writer.WriteLineAsync("503 Need MAIL and RCPT before DATA"); break; }
                    await writer.WriteLineAsync("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    while (await reader.ReadLineAsync() is { } dataLine && dataLine != ".")
                    {
                        data.Append(dataLine.StartsWith("..") ? dataLine[1..] : dataLine).Append("\r\n");
                    }

                    _mails.Enqueue(ParseMail(from, to.ToList(), data.ToString()));
                    from = null;
                    to.Clear();
                    await writer.WriteLineAsync("250 OK queued");
                    break;
                case "RSET":
                    from = null;
                    to.Clear();
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "NOOP":
                    await writer.WriteLineAsync("250 OK");
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 Bye");
                    return;
                default:
                    await writer.WriteLineAsync("502 Command not implemented");
                    break;
            }
        }
    }

    /// <summary>The address between angle brackets after the given prefix, or null when it isn't a@b form.</summary>
    private static string? Address(string line, string prefix)
    {
        if (!line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = line[prefix.Length..].Trim();
        var start = rest.IndexOf('<');
        var end = rest.IndexOf('>');
        if (start < 0 || end < start) return null;
        var address = rest[(start + 1)..end];
        var at = address.IndexOf('@');
        return at > 0 && at < address.Length - 1 ? address : null;
    }

    private static LoopbackMail ParseMail(string from, List<string> to, string raw)
    {
        var split = raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var headerText = split < 0 ? raw : raw[..split];
        var body = split < 0 ? "" : raw[(split + 4)..];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? last = null;
        foreach (var line in headerText.Split("\r\n"))
        {
            if (line.Length > 0 && char.IsWhiteSpace(line[0]) && last != null)
            {
                headers[last] += line.TrimStart();
            }
            else if (line.IndexOf(':') is var colon and > 0)
            {
                last = line[..colon];
                headers[last] = line[(colon + 1)..].Trim();
            }
        }

        headers.TryGetValue("Content-Transfer-Encoding", out var transfer);
        body = transfer?.ToLowerInvariant() switch
        {
            "base64" => Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\r\n", ""))),
            "quoted-printable" => DecodeQuotedPrintable(body),
            _ => body
        };
        return new LoopbackMail(from, to, DecodeWords(headers.GetValueOrDefault("Subject") ?? ""), body.TrimEnd('\r', '\n'), raw);
    }

    /// <summary>Decodes RFC 2047 encoded words (=?utf-8?B?…?= / =?utf-8?Q?…?=).</summary>
    private static string DecodeWords(string value)
    {
        return System.Text.RegularExpressions.Regex.Replace(value, @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=\s*", m =>
        {
            var encoding = Encoding.GetEncoding(m.Groups[1].Value);
            return m.Groups[2].Value.ToUpperInvariant() == "B"
                ? encoding.GetString(Convert.FromBase64String(m.Groups[3].Value))
                : DecodeQuotedPrintable(m.Groups[3].Value.Replace('_', ' '), encoding);
        });
    }

    private static string DecodeQuotedPrintable(string value, Encoding? encoding = null)
    {
        var bytes = new List<byte>();
        value = value.Replace("=\r\n", "");
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                i += 2;
            }
            else
            {
                bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
            }
        }

        return (encoding ?? Encoding.UTF8).GetString(bytes.ToArray());
    }
}

/*
 * Sends one SMS through the Alibaba Cloud SendSms RPC API by building the request itself.
 * SendAsync checks the options with IsConfigured and picks the provider template for the request's
 * template code. It puts the content into a one-entry TemplateParam JSON, signs the sorted
 * parameter set with HMAC-SHA1 and posts it form-encoded to the configured endpoint. A non-success
 * HTTP status or a response Code other than OK becomes a BusinessException carrying at most 500
 * characters of the response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>
/// 阿里云短信发送网关(Dysmsapi 2017-05-25 的 SendSms)。
/// 直接以 RPC 签名方式调用,凭据取自 <see cref="SmsOptions"/>。
/// AccessKeySecret 不得出现在日志/异常中。
/// </summary>
[ExposeServices(typeof(ISmsGateway))]
public class AliyunSmsGateway : ISmsGateway, ITransientDependency
{
    public const string Name = "Aliyun";

    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public string ProviderName => Name;

    /// <summary>
    /// 校验阿里云短信关键配置是否齐全。
    /// </summary>
    public bool IsConfigured(SmsOptions options)
    {
        var aliyun = options.Aliyun;
        // All five values must be non-blank; RegionId and TemplateParamName may be empty because
        // SendAsync supplies defaults.
        return !string.IsNullOrWhiteSpace(aliyun.AccessKeyId)
               && !string.IsNullOrWhiteSpace(aliyun.AccessKeySecret)
               && !string.IsNullOrWhiteSpace(aliyun.SignName)
               && !string.IsNullOrWhiteSpace(aliyun.TemplateCode)
               && !string.IsNullOrWhiteSpace(aliyun.Endpoint);
    }

    /// <summary>
    /// 调用阿里云 SendSms 发送短信:
    /// 组装公共参数 + 2017-05-25 业务参数,按 RPC 规范签名后 POST;
    /// 非 OK 时抛 BusinessException(错误码、HTTP 状态、响应摘要),绝不记录 AccessKeySecret。
    /// </summary>
    public async Task SendAsync(SmsOptions options, SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured(options))
        {
            throw new BusinessException("RenraTia:SmsGatewayNotConfigured");
        }

        var aliyun = options.Aliyun;

        // The request's TemplateCode is matched case-insensitively against each mapping's Code;
        // with no match the account-wide TemplateCode is used.
        var mapping = aliyun.Templates.FirstOrDefault(x =>
            string.Equals(x.Code, request.TemplateCode, StringComparison.OrdinalIgnoreCase));
        var templateCode = mapping?.TemplateCode ?? aliyun.TemplateCode;
        var templateParamName = string.IsNullOrWhiteSpace(aliyun.TemplateParamName)
            ? "content"
            : aliyun.TemplateParamName;

        // E.g. content "Code 1234" with the default parameter name gives TemplateParam
        // {"content":"Code 1234"}.
        var templateParamJson = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            [templateParamName] = request.Content
        });

        // 公共参数(+签名) + 业务参数,参数名按字典序排列后签名
        var sorted = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["Action"] = "SendSms",
            ["AccessKeyId"] = aliyun.AccessKeyId,
            ["Format"] = "JSON",
            ["PhoneNumbers"] = request.Phone,
            ["RegionId"] = string.IsNullOrWhiteSpace(aliyun.RegionId) ? "cn-hangzhou" : aliyun.RegionId,
            ["SignName"] = aliyun.SignName,
            ["SignatureMethod"] = "HMAC-SHA1",
            ["SignatureNonce"] = Guid.NewGuid().ToString("N"),
            ["SignatureVersion"] = "1.0",
            ["TemplateCode"] = templateCode,
            ["TemplateParam"] = templateParamJson,
            ["Timestamp"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["Version"] = "2017-05-25"
        };

        // The ordinal SortedDictionary keeps keys in byte order, which the canonical string
        // requires; each key and value is percent-encoded and the pairs are joined with &.
        var canonicalized = string.Join(
            "&",
            sorted.Select(kv => PercentEncode(kv.Key) + "=" + PercentEncode(kv.Value)));

        // The canonical string is encoded a second time, so each & between pairs becomes %26 and
        // an already encoded %20 becomes %2520; the path "/" becomes %2F.
        var stringToSign = "POST&" + PercentEncode("/") + "&" + PercentEncode(canonicalized);

        string signature;
        // The HMAC key is the secret followed by a single &.
        using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(aliyun.AccessKeySecret + "&")))
        {
            signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
        }

        // Signature is added only after signing, so it is not part of the signed string but is
        // posted with the other parameters.
        sorted["Signature"] = signature;

        var postBody = string.Join("&", sorted.Select(kv => PercentEncode(kv.Key) + "=" + PercentEncode(kv.Value)));

        using var content = new StringContent(postBody, Encoding.UTF8, "application/x-www-form-urlencoded");
        using var response = await HttpClient.PostAsync(aliyun.Endpoint, content, cancellationToken);
        var respBody = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("StatusCode", (int)response.StatusCode)
                .WithData("Response", respBody.Length > 500 ? respBody.Substring(0, 500) : respBody);
        }

        // A body that is not JSON leaves code null, which the check below treats as failure with
        // ProviderCode UNKNOWN.
        string? code = null;
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(respBody);
            if (doc.RootElement.TryGetProperty("Code", out var codeEl))
            {
                code = codeEl.GetString();
            }
            if (doc.RootElement.TryGetProperty("Message", out var msgEl))
            {
                message = msgEl.GetString();
            }
        }
        catch (JsonException)
        {
            // 非 JSON 响应,后续按非 OK 处理并附带前 500 字符摘要
        }

        if (!string.Equals(code, "OK", StringComparison.OrdinalIgnoreCase))
        {
            // Response carries the provider Message when present, otherwise the first 500
            // characters of the raw body.
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("ProviderCode", code ?? "UNKNOWN")
                .WithData("Response", message ?? (respBody.Length > 500 ? respBody.Substring(0, 500) : respBody));
        }
    }

    /// <summary>
    /// 阿里云 RPC 签名 URL 编码:百分号编码(UTF-8 字节),保留 A-Z a-z 0-9 - _ . ~,
    /// 其余字符按字节转 %XX(大写十六进制)。
    /// </summary>
    private static string PercentEncode(string value)
    {
        // Works on UTF-8 bytes, so multibyte characters become several %XX groups, and null counts
        // as empty; e.g. "a b*" gives "a%20b%2A" while "~" stays as is.
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(value ?? string.Empty))
        {
            var isUnreserved =
                (b >= (byte)'A' && b <= (byte)'Z') ||
                (b >= (byte)'a' && b <= (byte)'z') ||
                (b >= (byte)'0' && b <= (byte)'9') ||
                b == (byte)'-' || b == (byte)'_' || b == (byte)'.' || b == (byte)'~';

            if (isUnreserved)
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
}

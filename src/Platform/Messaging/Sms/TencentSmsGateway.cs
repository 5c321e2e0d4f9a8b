/*
 * Sends one message through Tencent Cloud's SendSms API, signing each request with
 * TC3-HMAC-SHA256. SendAsync resolves the vendor template, puts the phone in international form
 * and serializes the body once. Tc3Signature hashes that exact string, together with the host and
 * a UTC timestamp, into the Authorization header. A send succeeds only when the HTTP status is
 * 2xx, the JSON has no Response.Error and the first SendStatusSet entry has code "Ok". Every other
 * outcome throws a BusinessException carrying the provider code and message or the raw response.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>腾讯云短信网关（SMS: SendSms 接口，TC3-HMAC-SHA256 签名）。</summary>
[ExposeServices(typeof(ISmsGateway))]
public class TencentSmsGateway : ISmsGateway, ITransientDependency
{
    public const string Name = "Tencent";
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public string ProviderName => Name;

    /// <summary>
    /// All six fields are required. Region and NationCode are not checked because SendAsync falls
    /// back to defaults for them.
    /// </summary>
    public bool IsConfigured(SmsOptions options)
    {
        var tencent = options.Tencent;
        return !string.IsNullOrWhiteSpace(tencent.SecretId) && !string.IsNullOrWhiteSpace(tencent.SecretKey)
            && !string.IsNullOrWhiteSpace(tencent.SdkAppId) && !string.IsNullOrWhiteSpace(tencent.SignName)
            && !string.IsNullOrWhiteSpace(tencent.TemplateCode) && !string.IsNullOrWhiteSpace(tencent.Endpoint);
    }

    public async Task SendAsync(SmsOptions options, SmsSendRequest request, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured(options)) throw new BusinessException("RenraTia:SmsGatewayNotConfigured");
        var tencent = options.Tencent;
        // Example: with Templates [{Code "login", TemplateCode "T1"}], a request with TemplateCode
        // "LOGIN" uses T1, while a null or unmapped code uses the provider-level TemplateCode.
        var templateCode = tencent.Templates.FirstOrDefault(x => string.Equals(x.Code, request.TemplateCode, StringComparison.OrdinalIgnoreCase))?.TemplateCode ?? tencent.TemplateCode;
        var nation = string.IsNullOrWhiteSpace(tencent.NationCode) ? "86" : tencent.NationCode;
        // Example: "12345" with the default nation becomes "+8612345", while "+4412345" is sent
        // unchanged.
        var phone = request.Phone.StartsWith("+") ? request.Phone : $"+{nation}{request.Phone}";
        var requestPayload = new
        {
            PhoneNumberSet = new[] { phone },
            SmsSdkAppId = tencent.SdkAppId!,
            SignName = tencent.SignName!,
            TemplateId = templateCode!,
            TemplateParamSet = new[] { request.Content }
        };
        // This one string is both hashed for the signature and sent as the body. If the bytes sent
        // differed from the bytes hashed, the server's signature check would not match.
        var payload = JsonSerializer.Serialize(requestPayload);

        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The date is derived from the same timestamp in UTC, so the credential-scope date and
        // X-TC-Timestamp always agree, even across midnight.
        var date = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var host = new Uri(tencent.Endpoint!).Host;
        var authorization = Tc3Signature(tencent.SecretId!, tencent.SecretKey!, payload, timestamp, date, host);

        using var content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var message = new HttpRequestMessage(HttpMethod.Post, tencent.Endpoint)
        {
            Content = content
        };
        message.Headers.Add("X-TC-Action", "SendSms");
        message.Headers.Add("X-TC-Version", "2021-01-11");
        message.Headers.Add("X-TC-Timestamp", timestamp.ToString(CultureInfo.InvariantCulture));
        message.Headers.Add("X-TC-Region", string.IsNullOrWhiteSpace(tencent.Region) ? "ap-guangzhou" : tencent.Region);
        // Added without validation so the value built by Tc3Signature is sent exactly as composed.
        message.Headers.TryAddWithoutValidation("Authorization", authorization);

        using var response = await HttpClient.SendAsync(message, cancellationToken);
        // The body is read before the status check so both the HTTP-error path and the
        // provider-error path can quote it.
        var responseText = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("StatusCode", (int)response.StatusCode)
                .WithData("Response", responseText.Length > 500 ? responseText[..500] : responseText);

        string? providerCode = null;
        string? providerMessage = null;
        string? providerStatusCode = null;
        string? providerStatus = null;
        try
        {
            using var doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;
            // Tencent can report API failures inside a 2xx response under Response.Error, so the
            // HTTP status alone doesn't prove delivery.
            if (root.TryGetProperty("Response", out var responseElement))
            {
                if (responseElement.TryGetProperty("Error", out var error))
                {
                    if (error.TryGetProperty("Code", out var code)) providerCode = code.GetString();
                    if (error.TryGetProperty("Message", out var errorMessage)) providerMessage = errorMessage.GetString();
                }

                // Only the first entry is checked because the request always carries exactly one
                // phone number.
                if (responseElement.TryGetProperty("SendStatusSet", out var statusSet) && statusSet.GetArrayLength() > 0)
                {
                    var first = statusSet[0];
                    if (first.TryGetProperty("Code", out var statusCode)) providerStatusCode = statusCode.GetString();
                    if (first.TryGetProperty("Message", out var statusMessage)) providerStatus = statusMessage.GetString();
                }
            }
        }
        catch (JsonException)
        {
            // 保留原始响应作为失败排查依据
        }

        if (!string.IsNullOrEmpty(providerCode))
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("ProviderCode", providerCode)
                .WithData("Response", providerMessage ?? responseText);

        // A missing status also fails here with ProviderCode "UNKNOWN", for example when the body
        // wasn't valid JSON or had no SendStatusSet.
        if (!string.Equals(providerStatusCode, "Ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new BusinessException("RenraTia:SmsGatewayError")
                .WithData("ProviderCode", providerStatusCode ?? "UNKNOWN")
                .WithData("Response", providerStatus ?? responseText);
        }
    }

    /// <summary>
    /// Builds the Authorization value. The canonical request is hashed into the string to sign. A
    /// signing key is derived by chaining HMAC-SHA256 from "TC3" plus the secret key through the
    /// date, "sms" and "tc3_request". A final HMAC over the string to sign, written as lowercase
    /// hex, becomes the Signature.
    /// </summary>
    private static string Tc3Signature(
        string secretId,
        string secretKey,
        string payload,
        long timestamp,
        string date,
        string host)
    {
        static string Sha256Hex(string value)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        static byte[] Hmac(byte[] key, string value)
        {
            using var mac = new HMACSHA256(key);
            return mac.ComputeHash(Encoding.UTF8.GetBytes(value));
        }

        // The fields, in order, are: the method, the path "/", an empty query, the two canonical
        // headers each ending in a newline, a blank line, the signed-header list, and the payload
        // hash. The content-type here matches what StringContent sends for UTF-8 JSON
        // ("application/json; charset=utf-8"); any difference would make the server compute
        // another signature.
        var canonicalRequest = $"POST\n/\n\ncontent-type:application/json; charset=utf-8\nhost:{host}\n\ncontent-type;host\n" + Sha256Hex(payload);
        var stringToSign = $"TC3-HMAC-SHA256\n{timestamp}\n{date}/sms/tc3_request\n{Sha256Hex(canonicalRequest)}";

        var key = Encoding.UTF8.GetBytes("TC3" + secretKey);
        var dateKey = Hmac(key, date);
        var serviceKey = Hmac(dateKey, "sms");
        var signingKey = Hmac(serviceKey, "tc3_request");
        var sig = Hmac(signingKey, stringToSign);

        var authSb = new StringBuilder(secretId.Length + sig.Length * 2 + 16);
        authSb.Append("TC3-HMAC-SHA256 Credential=")
            .Append(secretId)
            .Append('/')
            .Append(date)
            .Append("/sms/tc3_request, SignedHeaders=content-type;host, Signature=");
        foreach (var b in sig)
        {
            authSb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }

        return authSb.ToString();
    }
}

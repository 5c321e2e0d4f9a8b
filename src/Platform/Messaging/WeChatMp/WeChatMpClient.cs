/*
 * Talks to the WeChat official account cgi-bin HTTP API to get an access token, list message
 * templates and send one template message to one OpenID. Every API call first goes through the
 * private GetAccessTokenAsync, which serves the token from the distributed cache keyed by AppId.
 * It calls the token endpoint only on a cache miss or a forced refresh. Both public API paths
 * watch for the invalid or expired token codes, force one refresh and repeat the call once. GET
 * requests are retried once on HttpRequestException, while the template send POST is not.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Platform.Messaging.WeChatMp;

/// <summary>
/// 微信公众号 HTTP 客户端:获取 access_token(分布式缓存)、拉取模板列表、
/// 向单个 OpenID 发送模板消息。所有调用均使用公众平台 cgi-bin。
/// </summary>
public class WeChatMpClient : ITransientDependency
{
    /// <summary>
    /// One HttpClient is shared by every instance, since the class is registered as transient; the
    /// 15 second timeout applies to both the GET and POST calls.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    private const string TokenCachePrefix = "RenraTia:WeChatMp:AccessToken:";

    private readonly IDistributedCache _cache;

    public WeChatMpClient(IDistributedCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// 获取公众号 access_token(带分布式缓存)。
    /// </summary>
    public virtual Task<string> GetAccessTokenAsync(WeChatMpOptions options)
    {
        return GetAccessTokenAsync(options, forceRefresh: false);
    }

    private async Task<string> GetAccessTokenAsync(WeChatMpOptions options, bool forceRefresh)
    {
        // Checked before the cache so that missing credentials fail with a business error instead
        // of a network call.
        if (options.AppId.IsNullOrWhiteSpace() || options.AppSecret.IsNullOrWhiteSpace())
        {
            throw new BusinessException("RenraTia:WeChatMpNotConfigured");
        }

        // Keying by AppId keeps tokens of different official accounts apart in a shared cache.
        var cacheKey = TokenCachePrefix + options.AppId;
        // A forced refresh skips the cache read but still overwrites the stale entry with the new
        // token below.
        if (!forceRefresh)
        {
            var cached = await _cache.GetStringAsync(cacheKey);
            if (!cached.IsNullOrWhiteSpace())
            {
                return cached;
            }
        }

        var url =
            $"https://api.weixin.qq.com/cgi-bin/token?grant_type=client_credential&appid={Uri.EscapeDataString(options.AppId)}&secret={Uri.EscapeDataString(options.AppSecret)}";

        var body = await HttpGetStringAsync(url);
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (root.TryGetProperty("access_token", out var tokenEl))
        {
            // When expires_in is missing or not an integer, 7200 seconds is assumed.
            var expiresIn = root.TryGetProperty("expires_in", out var expEl) && expEl.TryGetInt32(out var exp)
                ? exp
                : 7200;

            // The cache entry expires 300 seconds before the token does, but never sooner than 60
            // seconds: expires_in 7200 gives 6900 seconds, expires_in 200 gives max(60, -100) =
            // 60.
            await _cache.SetStringAsync(cacheKey, tokenEl.GetString()!, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(Math.Max(60, expiresIn - 300))
            });
            return tokenEl.GetString()!;
        }

        // A body without access_token is an API error; DescribeError reports errcode -1 if the
        // body has none either.
        throw new BusinessException("RenraTia:WeChatMpApiError")
            .WithData("Detail", DescribeError(root));
    }

    /// <summary>
    /// These two codes are the only ones that trigger the forced refresh and single repeat, in both
    /// SendTemplateAsync and GetWithTokenRetryAsync.
    /// </summary>
    private static bool IsTokenExpiredError(long errCode)
    {
        // 40001: access_token 无效; 42001: access_token 过期
        return errCode == 40001 || errCode == 42001;
    }

    /// <summary>
    /// 拉取所有可用模板列表(GET /cgi-bin/template/get)。
    /// access_token 过期时自动重试一次。
    /// </summary>
    public virtual async Task<List<WeChatMpTemplateInfo>> GetTemplatesAsync(WeChatMpOptions options)
    {
        var urlTemplate = "https://api.weixin.qq.com/cgi-bin/template/get?access_token={0}";
        var body = await GetWithTokenRetryAsync(options, urlTemplate);

        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        // An absent errcode or errcode 0 counts as success; any other value throws with the code
        // and message.
        if (root.TryGetProperty("errcode", out var err) && err.GetInt64() != 0)
        {
            throw new BusinessException("RenraTia:WeChatMpApiError")
                .WithData("Detail", DescribeError(root));
        }

        var list = new List<WeChatMpTemplateInfo>();
        // A missing or non-array template_list yields an empty list; missing string fields become
        // empty strings, except Example, which stays null.
        if (root.TryGetProperty("template_list", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                list.Add(new WeChatMpTemplateInfo
                {
                    TemplateId = item.TryGetProperty("template_id", out var tid) ? tid.GetString() ?? "" : "",
                    Title = item.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
                    PrimaryIndustry = item.TryGetProperty("primary_industry", out var pri) ? pri.GetString() ?? "" : "",
                    DeputyIndustry = item.TryGetProperty("deputy_industry", out var dep) ? dep.GetString() ?? "" : "",
                    Content = item.TryGetProperty("content", out var content) ? content.GetString() ?? "" : "",
                    Example = item.TryGetProperty("example", out var example) ? example.GetString() : null
                });
            }
        }

        return list;
    }

    /// <summary>
    /// 向指定 OpenID 发送模板消息(POST /cgi-bin/message/template/send)。
    /// access_token 过期时自动刷新并重试一次。
    /// </summary>
    public virtual async Task<WeChatMpSendResult> SendTemplateAsync(
        WeChatMpOptions options,
        string openId,
        string templateId,
        string dataJson,
        string? url = null)
    {
        // dataJson 必须是 JSON 对象 {"key":{"value":"...","color":"#..."}},提前解析报错
        ParseDataOrThrow(dataJson);

        // The first attempt uses the cached token.
        var result = await SendCoreAsync(options, openId, templateId, dataJson, url, forceRefresh: false);

        // token 过期:强制刷新后重试一次
        if (!result.Success && IsTokenExpiredError(result.ErrCode))
        {
            result = await SendCoreAsync(options, openId, templateId, dataJson, url, forceRefresh: true);
        }

        return result;
    }

    private async Task<WeChatMpSendResult> SendCoreAsync(
        WeChatMpOptions options,
        string openId,
        string templateId,
        string dataJson,
        string? url,
        bool forceRefresh)
    {
        var accessToken = await GetAccessTokenAsync(options, forceRefresh);
        var sendUrl = "https://api.weixin.qq.com/cgi-bin/message/template/send?access_token="
                      + Uri.EscapeDataString(accessToken);

        // The data is embedded as a parsed JsonElement so it serializes as a nested object;
        // passing dataJson itself would serialize it as one JSON string.
        var bodyObj = new Dictionary<string, object?>
        {
            ["touser"] = openId,
            ["template_id"] = templateId,
            ["data"] = ParseDataOrThrow(dataJson)
        };
        if (!url.IsNullOrWhiteSpace())
        {
            bodyObj["url"] = url;
        }

        var bodyJson = JsonSerializer.Serialize(bodyObj);
        using var content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        using var response = await HttpClient.PostAsync(sendUrl, content);

        // The outcome is taken from errcode in the response body rather than from the HTTP status,
        // and Success depends only on ErrCode being 0.
        var respBody = await response.Content.ReadAsStringAsync();
        using var resultDoc = JsonDocument.Parse(respBody);
        var rootEl = resultDoc.RootElement;

        var result = new WeChatMpSendResult();
        if (rootEl.TryGetProperty("errcode", out var errEl))
        {
            result.ErrCode = errEl.GetInt64();
        }
        if (rootEl.TryGetProperty("errmsg", out var msgEl))
        {
            result.ErrMsg = msgEl.GetString();
        }
        if (rootEl.TryGetProperty("msgid", out var msgIdEl) && msgIdEl.TryGetInt64(out var msgId))
        {
            result.MsgId = msgId;
        }
        result.Success = result.ErrCode == 0;
        return result;
    }

    /// <summary>
    /// GET 请求:先带缓存 token 请求一次(网络异常时再试一次),如遇 token 过期(40001/42001)则强制刷新后重试一次。
    /// </summary>
    private async Task<string> GetWithTokenRetryAsync(WeChatMpOptions options, string urlTemplate)
    {
        // Each call asks for the token again, so the forced variant fetches a new one; the {0} in
        // urlTemplate receives the escaped token.
        async Task<string> InvokeAsync(bool forceRefresh)
        {
            var accessToken = await GetAccessTokenAsync(options, forceRefresh);
            var url = string.Format(urlTemplate, Uri.EscapeDataString(accessToken));
            return await HttpGetStringAsync(url);
        }

        string body;
        // A network failure gets one more full attempt here, on top of the retry inside
        // HttpGetStringAsync, so the API GET can be tried up to four times before the exception
        // propagates.
        try
        {
            body = await InvokeAsync(false);
        }
        catch (HttpRequestException)
        {
            body = await InvokeAsync(false);
        }

        // The body is parsed here only to read errcode, and the caller parses it again. After a
        // token error the refreshed response is returned as is, without a second check.
        using (var probe = JsonDocument.Parse(body))
        {
            var errCode = probe.RootElement.TryGetProperty("errcode", out var errEl)
                ? errEl.GetInt64()
                : 0;
            if (IsTokenExpiredError(errCode))
            {
                body = await InvokeAsync(true);
            }
        }

        return body;
    }

    private static JsonElement ParseDataOrThrow(string dataJson)
    {
        try
        {
            // Blank input becomes an empty object. Clone detaches the element from the document
            // disposed at the end of this block, so the caller can still use the value.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson);
            return doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            throw new BusinessException("RenraTia:WeChatMpInvalidData")
                .WithData("Detail", ex.Message);
        }
    }

    /// <summary>
    /// A missing errcode is shown as -1 and a missing errmsg as empty text, e.g. "errcode=-1,
    /// errmsg=".
    /// </summary>
    private static string DescribeError(JsonElement root)
    {
        var code = root.TryGetProperty("errcode", out var codeEl) ? codeEl.GetInt64() : -1;
        var msg = root.TryGetProperty("errmsg", out var msgEl) ? msgEl.GetString() : null;
        return $"errcode={code}, errmsg={msg}";
    }

    /// <summary>
    /// GET 请求,网络异常时重试一次。
    /// </summary>
    private static async Task<string> HttpGetStringAsync(string url)
    {
        try
        {
            using var response = await HttpClient.GetAsync(url);
            return await response.Content.ReadAsStringAsync();
        }
        catch (HttpRequestException)
        {
            // 网络瞬时异常,下面重试一次
        }

        // The retry runs outside any catch, so a second network failure propagates to the caller.
        using var retryResponse = await HttpClient.GetAsync(url);
        return await retryResponse.Content.ReadAsStringAsync();
    }
}

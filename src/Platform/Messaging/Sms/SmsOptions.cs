/*
 * Holds every SMS gateway setting in one object. It is bound from configuration or stored as a
 * single JSON setting. Provider chooses the gateway and defaults to the development capture
 * gateway, so a system with no SMS configuration still completes sends by writing them to the
 * capture file.
 */
using System.Collections.Generic;

namespace RenraTia.Platform.Messaging.Sms;

/// <summary>短信网关选项（SMS 发送能力）。</summary>
public class SmsOptions
{
    /// <summary>使用的网关实现 Provider 名；已保存配置优先于 appsettings。</summary>
    public string Provider { get; set; } = DevFileSmsGateway.Name;

    /// <summary>HTTP 短信网关 Endpoint。</summary>
    public string? Endpoint { get; set; }
    /// <summary>
    /// Used by the HTTP gateway, which puts it in the body and, when non-blank, also in an
    /// X-Api-Key header.
    /// </summary>
    public string? ApiKey { get; set; }
    /// <summary>
    /// Sent as the "sign" field of the HTTP gateway's request body.
    /// </summary>
    public string? Sign { get; set; }

    /// <summary>开发短信的捕获文件（Provider=Dev 时）。</summary>
    public string? CapturedFilePath { get; set; } = "Logs/sms-outbox.log";

    public AliyunSmsOptions Aliyun { get; set; } = new();
    public TencentSmsOptions Tencent { get; set; } = new();
}

public class AliyunSmsOptions
{
    public string? AccessKeyId { get; set; }
    public string? AccessKeySecret { get; set; }
    public string? SignName { get; set; }
    public string? TemplateCode { get; set; }
    public string TemplateParamName { get; set; } = "content";
    public string RegionId { get; set; } = "cn-hangzhou";
    /// <summary>阿里云短信 OpenAPI Endpoint（国内默认 dysmsapi.aliyuncs.com）。</summary>
    public string Endpoint { get; set; } = "https://dysmsapi.aliyuncs.com/";

    /// <summary>模板映射：RenraTia 模板 code → 供应商模板码。</summary>
    public List<SmsTemplateMapping> Templates { get; set; } = new();
}

/// <summary>
/// The Tencent gateway matches Code against the request's TemplateCode, ignoring case, and falls
/// back to the provider-level TemplateCode when no entry matches.
/// </summary>
public class SmsTemplateMapping
{
    public string Code { get; set; } = null!; // RenraTia 模板 code
    public string TemplateCode { get; set; } = null!; // 供应商模板码
}

public class TencentSmsOptions
{
    public string? SecretId { get; set; }
    public string? SecretKey { get; set; }
    public string? SdkAppId { get; set; }
    public string? SignName { get; set; }
    public string? TemplateCode { get; set; }
    public string TemplateParamName { get; set; } = "content";
    /// <summary>
    /// Prefixed as "+" plus this value to phones that don't start with "+". A blank value falls
    /// back to "86".
    /// </summary>
    public string NationCode { get; set; } = "86";
    public string Region { get; set; } = "ap-guangzhou";
    /// <summary>
    /// The Tencent gateway puts this URL's host into the request signature, and the request is sent
    /// to the same URL.
    /// </summary>
    public string Endpoint { get; set; } = "https://sms.tencentcloudapi.com/";
    public List<SmsTemplateMapping> Templates { get; set; } = new();
}

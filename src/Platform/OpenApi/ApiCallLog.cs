/*
 * Records one OpenAPI call with the caller's key, the request line, status, duration and client
 * IP; the success flag is derived from the status code rather than passed in.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// 一次 OpenAPI 调用的留痕。每个调用（成功或失败）写一条，
/// 用于排查 3 方集成问题、调用统计、滥用检测。
/// </summary>
public class ApiCallLog : CreationAuditedEntity<Guid>
{
    public string KeyId { get; set; } = null!;

    public string ClientName { get; set; } = null!;

    public string Method { get; set; } = null!;

    public string Path { get; set; } = null!;

    public int StatusCode { get; set; }

    public long DurationMs { get; set; }

    public string? IpAddress { get; set; }

    public bool Success { get; set; }

    public string? FailReason { get; set; }

    protected ApiCallLog() { }

    public ApiCallLog(
        Guid id,
        string keyId,
        string clientName,
        string method,
        string path,
        int statusCode,
        long durationMs,
        string? ipAddress,
        string? failReason = null)
        : base(id)
    {
        KeyId = keyId;
        ClientName = clientName;
        Method = method;
        Path = path;
        StatusCode = statusCode;
        DurationMs = durationMs;
        IpAddress = ipAddress;
        // Any 2xx or 3xx counts as success, so 302 is true while 400 and 500 are false, whether or
        // not a fail reason was given.
        Success = statusCode is >= 200 and < 400;
        FailReason = failReason;
    }
}

/*
 * Platform-wide log record whose constructor caps the free-text fields, so oversized input is cut
 * instead of rejected: message 4000, trace ID 64, logger and request path 256, exception 8000
 * characters. Level and timestamp are stored as given.
 */
using System;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Platform.Logging;

/// <summary>平台日志库实体（全局平台级，不需要 IMultiTenant）。</summary>
public class AppLogEntry : Entity<Guid>
{
    public DateTime Timestamp { get; private set; }

    /// <summary>Information / Warning / Error / 等。</summary>
    public string Level { get; private set; } = null!;

    public string? TraceId { get; private set; }
    public string? Logger { get; private set; }
    public string? RequestPath { get; private set; }
    public string Message { get; private set; } = null!;
    public string? Exception { get; private set; }

    /// <summary>
    /// Parameterless constructor used when loading stored rows.
    /// </summary>
    protected AppLogEntry() { }

    public AppLogEntry(Guid id, DateTime timestamp, string level, string message, string? traceId = null,
        string? logger = null, string? requestPath = null, string? exception = null) : base(id)
    {
        Timestamp = timestamp;
        Level = level;
        Message = Truncate(message, AppLogEntryConsts.MessageMaxLength)!;
        TraceId = Truncate(traceId, 64);
        Logger = Truncate(logger, 256);
        RequestPath = Truncate(requestPath, 256);
        Exception = Truncate(exception, AppLogEntryConsts.ExceptionMaxLength);
    }

    /// <summary>
    /// Null or empty values pass through unchanged. Longer values keep their first max characters,
    /// e.g. a 5000-character message keeps its first 4000.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        string.IsNullOrEmpty(value) ? value : (value!.Length <= max ? value : value[..max]);
}

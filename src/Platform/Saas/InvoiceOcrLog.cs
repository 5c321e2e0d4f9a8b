/*
 * Records one automated invoice text-recognition attempt as a tenant-scoped row that cannot change
 * after creation, since every property has a private setter. A private constructor fills in the
 * file and engine details shared by every attempt. The two static factories then add the outcome
 * through an object initializer, so each instance is built either as a success with a field count
 * or as a failure with an error message.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 发票 OCR 识别日志。每次调用 OCR 服务识别文件时写一条，
/// 用于运维观察成功率 / 耗时 / 引擎选择效果。
/// </summary>
public class InvoiceOcrLog : CreationAuditedEntity<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>原始文件名，便于排查"哪张发票识别不出来"。</summary>
    public string FileName { get; private set; }

    public string ContentType { get; private set; }

    public long SizeBytes { get; private set; }

    /// <summary>本次实际调用的引擎。</summary>
    public InvoiceOcrEngineKind Engine { get; private set; }

    /// <summary>是否成功。</summary>
    public bool Success { get; private set; }

    /// <summary>识别到的字段数（成功时填，失败时为 0）。</summary>
    public int FieldCount { get; private set; }

    /// <summary>总耗时（毫秒）。</summary>
    public int DurationMs { get; private set; }

    /// <summary>失败原因（成功时为 null，截断到 512 字符）。</summary>
    public string ErrorMessage { get; private set; }

    /// <summary>识别的原文片段（便于排查）。</summary>
    public string RawTextPreview { get; private set; }

    // ABP 创建审计已填 CreationTime/CreatorId。

    protected InvoiceOcrLog()
    {
        // EF Core.
    }

    /// <summary>
    /// Sets only the inputs common to both outcomes; Success, FieldCount, DurationMs, ErrorMessage
    /// and RawTextPreview stay at their defaults until a factory's initializer assigns them.
    /// </summary>
    private InvoiceOcrLog(
        Guid id,
        Guid? tenantId,
        string fileName,
        string contentType,
        long sizeBytes,
        InvoiceOcrEngineKind engine)
        : base(id)
    {
        TenantId    = tenantId;
        FileName    = fileName;
        ContentType = contentType;
        SizeBytes   = sizeBytes;
        Engine      = engine;
    }

    /// <summary>写一条成功日志。</summary>
    public static InvoiceOcrLog CreateSucceeded(
        Guid id,
        Guid? tenantId,
        string fileName,
        string contentType,
        long sizeBytes,
        InvoiceOcrEngineKind engine,
        int fieldCount,
        int durationMs,
        string rawTextPreview)
    {
        // A success leaves ErrorMessage null; fieldCount and durationMs are stored as given, with
        // no range check.
        return new InvoiceOcrLog(id, tenantId, fileName, contentType, sizeBytes, engine)
        {
            Success        = true,
            FieldCount     = fieldCount,
            DurationMs     = durationMs,
            RawTextPreview = rawTextPreview
        };
    }

    /// <summary>写一条失败日志。</summary>
    public static InvoiceOcrLog CreateFailed(
        Guid id,
        Guid? tenantId,
        string fileName,
        string contentType,
        long sizeBytes,
        InvoiceOcrEngineKind engine,
        string errorMessage,
        int durationMs,
        string rawTextPreview = null)
    {
        // A failure leaves FieldCount at its default of 0. The ?. test treats a null message as
        // not too long and stores null, while a 600-character message keeps only its first 512
        // characters.
        return new InvoiceOcrLog(id, tenantId, fileName, contentType, sizeBytes, engine)
        {
            Success        = false,
            ErrorMessage   = errorMessage?.Length > 512 ? errorMessage.Substring(0, 512) : errorMessage,
            DurationMs     = durationMs,
            RawTextPreview = rawTextPreview
        };
    }
}

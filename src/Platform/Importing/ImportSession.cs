/*
 * Tracks one import run for a tenant. A session is created as Pending and finished either by
 * Complete, with row counts, or by MarkFailed, with an error message. Complete derives the final
 * status from the counts rather than taking it from the caller. Both finishing methods record the
 * completion time.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Importing;

/// <summary>导入会话聚合根 — 承载一次导入的元信息（场景、文件名、状态、统计、失败原因）。</summary>
public class ImportSession : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }

    /// <summary>导入场景。</summary>
    public string Scene { get; private set; } = null!;

    public string? FileName { get; private set; }

    public ImportSessionStatus Status { get; private set; }

    /// <summary>完成时的总行数（Completed 后有效）。</summary>
    public int TotalRows { get; private set; }

    /// <summary>完成时的成功行数（Completed 后有效）。</summary>
    public int SuccessRows { get; private set; }

    /// <summary>完成时的失败行数（Completed 后有效）。</summary>
    public int FailedRows { get; private set; }

    /// <summary>完成时的完成时间（Completed 后有效）。</summary>
    public DateTime CompletionTime { get; private set; }

    /// <summary>失败时的错误消息（Failed 后有效）。</summary>
    public string? ErrorMessage { get; private set; }

    protected ImportSession() { }

    public ImportSession(Guid id, Guid? tenantId, string scene, string? fileName) : base(id)
    {
        TenantId = tenantId;
        Scene = scene;
        FileName = fileName;
        Status = ImportSessionStatus.Pending;
    }

    public void Complete(int totalRows, int successRows, int failedRows, DateTime completionTime)
    {
        TotalRows = totalRows;
        SuccessRows = successRows;
        FailedRows = failedRows;
        CompletionTime = completionTime;
        // Examples: (10, 10, 0) gives Completed, (0, 0, 0) gives Failed, (10, 7, 3) gives
        // CompletedWithErrors, and (3, 0, 3) gives Failed. totalRows matters only when nothing
        // failed.
        Status = failedRows == 0
            ? (totalRows == 0 ? ImportSessionStatus.Failed : ImportSessionStatus.Completed)
            : (successRows > 0 ? ImportSessionStatus.CompletedWithErrors : ImportSessionStatus.Failed);
    }

    public void MarkFailed(string error, DateTime completionTime)
    {
        CompletionTime = completionTime;
        Status = ImportSessionStatus.Failed;
        // The error is cut to 1000 characters. Row counts are left as they were, either zeros or
        // values from an earlier Complete.
        ErrorMessage = error?.Length > ImportSessionConsts.ErrorMessageMaxLength ? error[..ImportSessionConsts.ErrorMessageMaxLength] : error;
    }
}

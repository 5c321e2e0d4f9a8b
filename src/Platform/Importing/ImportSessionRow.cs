/*
 * Stores one row's result for an import session, linked by SessionId and carrying the tenant ID
 * the caller supplies. Error is cut to 1000 characters and Summary to 500, so long texts are
 * stored shortened. Null or empty values stay as given.
 */
using System;
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Importing;

/// <summary>导入行实体 — 每行的处理结果（成功/失败）及错误原因。</summary>
public class ImportSessionRow : Entity<Guid>, IMultiTenant
{
    /// <summary>多租户 ID，继承自母会话，冗余以支持租户过滤查询。</summary>
    public Guid? TenantId { get; private set; }

    /// <summary>外键，指向所属 ImportSession。</summary>
    public Guid SessionId { get; private set; }

    /// <summary>行号。</summary>
    public int RowNumber { get; private set; }

    /// <summary>是否成功处理该行。</summary>
    public bool Success { get; private set; }

    /// <summary>失败时的错误原因（Success==false 时有效）。</summary>
    public string? Error { get; private set; }

    /// <summary>该行的摘要。</summary>
    public string? Summary { get; private set; }

    /// <summary>
    /// Parameterless constructor used when loading stored rows.
    /// </summary>
    protected ImportSessionRow() { }

    public ImportSessionRow(Guid id, Guid? tenantId, Guid sessionId, int rowNumber, bool success,
        string? error, string? summary) : base(id)
    {
        TenantId = tenantId;
        SessionId = sessionId;
        RowNumber = rowNumber;
        Success = success;
        Error = Truncate(error, ImportSessionConsts.ErrorMaxLength);
        Summary = Truncate(summary, ImportSessionConsts.SummaryMaxLength);
    }

    /// <summary>
    /// Example: a 1200-character error keeps its first 1000 characters, and a value within the
    /// limit is stored unchanged.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        string.IsNullOrEmpty(value) ? value : (value!.Length <= max ? value : value[..max]);
}

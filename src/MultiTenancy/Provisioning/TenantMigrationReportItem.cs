/*
 * Holds the outcome of migrating one database so that a batch run can log one summary line per
 * tenant. Callers fill in the properties, then format the item with ToString.
 */
using System;

namespace RenraTia.MultiTenancy.Provisioning;

/// <summary>
/// 单个租户数据库的迁移结果，用于批量迁移的摘要日志。
/// </summary>
public class TenantMigrationReportItem
{
    public string TenantName { get; set; } = string.Empty;

    /// <summary>
    /// 宿主库为 null。
    /// </summary>
    public Guid? TenantId { get; set; }

    public string DatabaseName { get; set; } = string.Empty;

    public string? FromMigration { get; set; }

    public string? ToMigration { get; set; }

    public long DurationMs { get; set; }

    public bool Success { get; set; }

    public bool DatabaseCreated { get; set; }

    public string? ErrorStep { get; set; }

    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The migration names are compared ordinally. Two nulls count as unchanged, while null against
    /// any name counts as changed.
    /// </summary>
    public bool HasSchemaChanged =>
        !string.Equals(FromMigration, ToMigration, StringComparison.Ordinal);

    public override string ToString()
    {
        // Example: a failed host run with ErrorStep "Migrate" prints "host → Db: A → - (120 ms)
        // FAILED@Migrate" followed by a space and ErrorMessage. A successful run adds nothing
        // after the status.
        var tenant = TenantId is null ? "host" : $"{TenantName}({TenantId})";
        var status = Success ? "OK" : "FAILED@" + ErrorStep;
        var created = DatabaseCreated ? " [created]" : string.Empty;
        return $"{tenant} → {DatabaseName}{created}: {FromMigration ?? "-"} → {ToMigration ?? "-"} ({DurationMs} ms) {status}"
            + (Success ? string.Empty : " " + ErrorMessage);
    }
}

/*
 * The record of one tenant's own database: where it lives (server, port, name, user, encrypted
 * password, optional server group) and how far its provisioning got. TenantDatabaseManager is the
 * only writer; it loads the record, calls ChangeTarget or a Mark method and saves it.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy;

/// <summary>租户库档案。</summary>
public class TenantDatabase : FullAuditedAggregateRoot<Guid>
{
    public virtual Guid TenantId { get; protected set; }

    public virtual string Server { get; protected set; } = string.Empty;

    public virtual int Port { get; protected set; }

    public virtual string DatabaseName { get; protected set; } = string.Empty;

    public virtual string UserName { get; protected set; } = string.Empty;

    /// <summary>Ciphertext from the string-encryption service; null when no password is set.</summary>
    public virtual string? EncryptedPassword { get; protected set; }

    public virtual string? ServerGroup { get; protected set; }

    public virtual TenantDatabaseStatus Status { get; protected set; }

    public virtual DateTime? ReadyTime { get; protected set; }

    /// <summary>Content version the database held when it became ready.</summary>
    public virtual string? ContentVersion { get; protected set; }

    public virtual string? FailedStep { get; protected set; }

    public virtual string? FailedError { get; protected set; }

    protected TenantDatabase()
    {
    }

    public TenantDatabase(
        Guid id,
        Guid tenantId,
        string server,
        int port,
        string databaseName,
        string userName,
        string? encryptedPassword,
        string? serverGroup,
        TenantDatabaseStatus status)
        : base(id)
    {
        TenantId = tenantId;
        ChangeTarget(server, port, databaseName, userName, encryptedPassword, serverGroup);
        Status = status;
    }

    public TenantDatabase ChangeTarget(
        string server,
        int port,
        string databaseName,
        string userName,
        string? encryptedPassword,
        string? serverGroup)
    {
        Server = server;
        Port = port;
        DatabaseName = databaseName;
        UserName = userName;
        EncryptedPassword = encryptedPassword;
        ServerGroup = serverGroup;
        return this;
    }

    public TenantDatabase MarkProvisioning()
    {
        Status = TenantDatabaseStatus.Provisioning;
        FailedStep = null;
        FailedError = null;
        return this;
    }

    public TenantDatabase MarkReady(DateTime readyTime, string? contentVersion)
    {
        Status = TenantDatabaseStatus.Ready;
        ReadyTime = readyTime;
        ContentVersion = contentVersion;
        FailedStep = null;
        FailedError = null;
        return this;
    }

    public TenantDatabase MarkFailed(string step, string error)
    {
        Status = TenantDatabaseStatus.Failed;
        FailedStep = step;
        FailedError = error;
        return this;
    }
}

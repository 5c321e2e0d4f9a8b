/*
 * Keeps the write path for tenant database records. Create, change of connection target, status
 * changes and delete each load or insert through the repository with autoSave, so every mutation
 * is stored before the method returns. On create, missing server, port, user and password come
 * from the parts of the "Default" connection string; on update they come from the stored record.
 * Passwords are kept only as ciphertext from the string-encryption service and are decrypted only
 * to build a connection string. Renaming, moving the server of, or deleting the record of a tenant
 * that owns an IsPlatformDomain domain throws before anything is written.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.Guids;
using Volo.Abp.Security.Encryption;
using Volo.Abp.Timing;

namespace RenraTia.MultiTenancy;

/// <summary>
/// 租户库档案写权威（见 ADR-0007）。所有 <see cref="TenantDatabase"/> 档案的变更都必须经由本服务——
/// 它统一负责 DatabaseName 合法化/校验、密码的对称加密/解密，以及"平台库受保护"不变量。
/// </summary>
public class TenantDatabaseManager : DomainService
{
    private readonly IRepository<TenantDatabase, Guid> _tenantDatabaseRepository;
    /// <summary>
    /// Read only to test the platform-domain flag; nothing here writes domains.
    /// </summary>
    private readonly IRepository<TenantDomain, Guid> _tenantDomainRepository;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly IStringEncryptionService _encryptionService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<TenantDatabaseManager> _logger;

    public TenantDatabaseManager(
        IRepository<TenantDatabase, Guid> tenantDatabaseRepository,
        IRepository<TenantDomain, Guid> tenantDomainRepository,
        IGuidGenerator guidGenerator,
        IClock clock,
        IStringEncryptionService encryptionService,
        IConfiguration configuration,
        ILogger<TenantDatabaseManager> logger)
    {
        _tenantDatabaseRepository = tenantDatabaseRepository;
        _tenantDomainRepository = tenantDomainRepository;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _encryptionService = encryptionService;
        _configuration = configuration;
        _logger = logger;
    }

    #region Password encryption & connection string

    /// <summary>用平文密码组装 PostgreSQL 连接串（超时 15 秒、命令超时 60 秒、连接池上限 10）。</summary>
    public virtual string BuildConnectionString(TenantDatabase database, string plainPassword)
    {
        Check.NotNull(database, nameof(database));
        // Example: Server "db1", Port 5432, DatabaseName "school_a", UserName "app" and a null
        // password give "Host=db1;Port=5432;Database=school_a;User ID=app;Password=;Timeout=15;…".
        // InvariantCulture keeps the port free of culture-specific digit grouping; the builder
        // quotes a value holding ';', '=' or quotes, so it stays one value.
        return new DbConnectionStringBuilder
        {
            ["Host"] = database.Server,
            ["Port"] = database.Port.ToString(CultureInfo.InvariantCulture),
            ["Database"] = database.DatabaseName,
            ["User ID"] = database.UserName,
            ["Password"] = plainPassword ?? string.Empty
        }.ConnectionString + ";Timeout=15;Command Timeout=60;Maximum Pool Size=10;Include Error Detail=true";
    }

    /// <summary>用档案上的加密密码组装连接串（无密码则密码段为空）。</summary>
    public virtual string BuildConnectionString(TenantDatabase database)
    {
        // A record without a password yields null here and becomes an empty password segment; a
        // decryption failure is not turned into a string but propagates as the business exception.
        return BuildConnectionString(database, DecryptPassword(database) ?? string.Empty);
    }

    /// <summary>解密档案密码；未设置返回 null，解密失败抛业务异常（解密失败多为加密密钥被轮换——见 ADR-0007）。</summary>
    public virtual string? DecryptPassword(TenantDatabase database)
    {
        Check.NotNull(database, nameof(database));
        // Whitespace-only ciphertext counts as no password, the same as null.
        if (string.IsNullOrWhiteSpace(database.EncryptedPassword))
        {
            return null;
        }

        try
        {
            return _encryptionService.Decrypt(database.EncryptedPassword)!;
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or ArgumentException)
        {
            // Only these three exception types are translated; any other exception from the
            // encryption service propagates unchanged. The log carries the tenant id but never the
            // ciphertext or the password.
            _logger.LogError(
                ex,
                "租户 {TenantId} 的库密码解密失败，请检查 StringEncryption:DefaultPassPhrase 是否变更。",
                database.TenantId);
            throw new BusinessException("RenraTia:040014")
                .WithData("tenantId", database.TenantId);
        }
    }

    /// <summary>加密密码（写入档案前）；空串返回 null，不予录入。</summary>
    public virtual string? EncryptPassword(string? plainPassword)
    {
        // Null and "" both yield null, so the record stores no password; a whitespace-only
        // password is still encrypted and stored.
        return string.IsNullOrEmpty(plainPassword) ? null : _encryptionService.Encrypt(plainPassword!);
    }

    #endregion

    #region ADR-0003 Platform-protected rule

    /// <summary>平台租户库不允许经自服务改库（见 ADR-0003）。</summary>
    public virtual async Task EnsurePlatformProtectedAsync(Guid tenantId)
    {
        // 按 IsPlatformDomain 标记判定、不硬编码 HostName。
        if (await _tenantDomainRepository.AnyAsync(x => x.TenantId == tenantId && x.IsPlatformDomain))
        {
            // Reached when any domain of the tenant carries IsPlatformDomain, active or not,
            // because the query does not look at IsActive.
            throw PlatformProtected(tenantId);
        }
    }

    #endregion

    #region Mutations (single source for trigger / self-service / seed)

    /// <summary>新建租户库档案。</summary>
    /// <param name="databaseName">库名；不合法时抛业务异常（040011）。</param>
    /// <param name="server">服务器地址；为空则用连接串默认（平台库 host）。</param>
    /// <param name="port">端口；为空/0 则用连接串默认。</param>
    /// <param name="userName">用户名；为空则用连接串默认。</param>
    /// <param name="plainPassword">平文密码；为 null 则用连接串默认，为空串则不设置密码。</param>
    /// <param name="serverGroup">可选分组。</param>
    public virtual async Task<TenantDatabase> CreateAsync(
        Guid tenantId,
        string databaseName,
        string? server = null,
        int? port = null,
        string? userName = null,
        string? plainPassword = null,
        string? serverGroup = null)
    {
        // The name is legalized first, so both duplicate checks and the stored record use the
        // legalized form, and an invalid name fails before configuration is read or any query
        // runs.
        var legalName = LegalizeAndValidate(databaseName);
        // The default connection string is parsed again on every create.
        var defaults = ResolveDefaults();
        var resolvedServer = string.IsNullOrWhiteSpace(server) ? defaults.Host : server!.Trim();
        // Null, zero and negative ports all fall back; for example port -1 gives defaults.Port.
        var resolvedPort = port is > 0 ? port!.Value : defaults.Port;
        var resolvedUser = string.IsNullOrWhiteSpace(userName) ? defaults.UserName : userName!.Trim();
        // Null takes the default password, but "" is kept and then EncryptPassword returns null,
        // so the record stores no password.
        var resolvedPassword = plainPassword ?? defaults.Password;

        // One record per tenant: a second create for the same tenant throws 040012 even with a
        // different database name.
        if (await _tenantDatabaseRepository.AnyAsync(x => x.TenantId == tenantId))
        {
            throw new BusinessException("RenraTia:040012")
                .WithData("tenantId", tenantId)
                .WithData("databaseName", legalName);
        }

        // Compared on the resolved server, so omitting server checks against the default host; two
        // tenants can't share one name on one server.
        if (await _tenantDatabaseRepository.AnyAsync(x => x.Server == resolvedServer && x.DatabaseName == legalName))
        {
            throw new BusinessException("RenraTia:040012")
                .WithData("server", resolvedServer)
                .WithData("databaseName", legalName);
        }

        // Every new record starts as Pending; later status changes go through the Mark methods.
        var database = new TenantDatabase(
            _guidGenerator.Create(),
            tenantId,
            resolvedServer,
            resolvedPort,
            legalName,
            resolvedUser,
            EncryptPassword(resolvedPassword),
            serverGroup,
            TenantDatabaseStatus.Pending);

        await _tenantDatabaseRepository.InsertAsync(database, autoSave: true);
        return database;
    }

    /// <summary>修改租户库档案（仅改档案连接信息）。</summary>
    /// <remarks>改库名或服务器时平台库受保护；<paramref name="plainPassword"/> 为空表示不改密码。</remarks>
    public virtual async Task<TenantDatabase> UpdateAsync(
        Guid tenantId,
        string databaseName,
        string? server = null,
        int? port = null,
        string? userName = null,
        string? plainPassword = null,
        string? serverGroup = null)
    {
        // GetAsync throws when the tenant has no record, so update never creates one.
        var database = await _tenantDatabaseRepository.GetAsync(x => x.TenantId == tenantId);
        var legalName = LegalizeAndValidate(databaseName);

        // 触及库档案的改名 / 改服务器时，平台库受保护。
        if (!string.Equals(database.DatabaseName, legalName, StringComparison.Ordinal) ||
            (server != null && !string.Equals(database.Server, server.Trim(), StringComparison.Ordinal)))
        {
            // Only a changed name or an explicitly given different server triggers the check;
            // changing port, user, password or group alone passes even for a platform tenant.
            await EnsurePlatformProtectedAsync(tenantId);
        }

        var defaults = ResolveDefaults();
        // Unlike CreateAsync, unspecified values keep the stored ones rather than the configured
        // defaults.
        var resolvedServer = string.IsNullOrWhiteSpace(server) ? database.Server : server!.Trim();
        var resolvedPort = port is > 0 ? port!.Value : database.Port;
        var resolvedUser = string.IsNullOrWhiteSpace(userName) ? database.UserName : userName!.Trim();

        // The record's own Id is excluded, so saving the same name on the same server is not a
        // conflict.
        if (await _tenantDatabaseRepository.AnyAsync(
            x => x.Id != database.Id && x.Server == resolvedServer && x.DatabaseName == legalName))
        {
            throw new BusinessException("RenraTia:040012")
                .WithData("server", resolvedServer)
                .WithData("databaseName", legalName);
        }

        // Null or "" keeps the stored ciphertext rather than clearing it.
        var encryptedPassword = string.IsNullOrEmpty(plainPassword)
            ? database.EncryptedPassword
            : EncryptPassword(plainPassword);

        // The port falls back to the default only when both the argument and the stored port give
        // 0 or less; serverGroup is passed on as given, null included.
        database.ChangeTarget(
            resolvedServer,
            resolvedPort == 0 ? defaults.Port : resolvedPort,
            legalName,
            resolvedUser,
            encryptedPassword,
            serverGroup);
        await _tenantDatabaseRepository.UpdateAsync(database, autoSave: true);
        return database;
    }

    /// <summary>标记处于供库流程。</summary>
    public virtual async Task<TenantDatabase> MarkProvisioningAsync(Guid tenantId)
    {
        // Load by tenant, let the entity change its status, then persist; the two sibling methods
        // below follow the same pattern.
        var database = await _tenantDatabaseRepository.GetAsync(x => x.TenantId == tenantId);
        database.MarkProvisioning();
        await _tenantDatabaseRepository.UpdateAsync(database, autoSave: true);
        return database;
    }

    /// <summary>供库成功。</summary>
    public virtual async Task<TenantDatabase> MarkReadyAsync(Guid tenantId, string? contentVersion = null)
    {
        var database = await _tenantDatabaseRepository.GetAsync(x => x.TenantId == tenantId);
        // The ready time comes from IClock.
        database.MarkReady(_clock.Now, contentVersion);
        await _tenantDatabaseRepository.UpdateAsync(database, autoSave: true);
        return database;
    }

    /// <summary>供库失败。</summary>
    public virtual async Task<TenantDatabase> MarkFailedAsync(Guid tenantId, string step, string error)
    {
        var database = await _tenantDatabaseRepository.GetAsync(x => x.TenantId == tenantId);
        database.MarkFailed(step, error);
        await _tenantDatabaseRepository.UpdateAsync(database, autoSave: true);
        return database;
    }

    /// <summary>删除库档案（仅删档案）。平台库受保护。</summary>
    public virtual async Task DeleteAsync(Guid tenantId)
    {
        // The check runs before the lookup, so a platform tenant throws even without a record; for
        // other tenants a missing record is a silent no-op.
        await EnsurePlatformProtectedAsync(tenantId);
        var database = await _tenantDatabaseRepository.FindAsync(x => x.TenantId == tenantId);
        if (database != null)
        {
            // HardDeleteAsync removes the row physically even if the entity supports soft delete,
            // so a later CreateAsync for this tenant no longer hits the one-per-tenant check.
            await _tenantDatabaseRepository.HardDeleteAsync(database, autoSave: true);
        }
    }

    #endregion

    #region Queries

    /// <summary>
    /// Returns null when the tenant has no record; GetByTenantIdAsync below throws instead.
    /// </summary>
    public virtual Task<TenantDatabase?> FindByTenantIdAsync(Guid tenantId)
        => _tenantDatabaseRepository.FindAsync(x => x.TenantId == tenantId);

    public virtual Task<TenantDatabase> GetByTenantIdAsync(Guid tenantId)
        => _tenantDatabaseRepository.GetAsync(x => x.TenantId == tenantId);

    public virtual Task<System.Collections.Generic.List<TenantDatabase>> GetListAsync()
        => _tenantDatabaseRepository.GetListAsync();

    #endregion

    #region Internals

    /// <summary>
    /// The exception carries both the raw input (empty for null) and its legalized form.
    /// </summary>
    protected virtual string LegalizeAndValidate(string databaseName)
    {
        var legalName = TenantDomainConsts.LegalizeDatabaseName(databaseName);
        if (!TenantDomainConsts.IsValidDatabaseName(legalName))
        {
            throw new BusinessException("RenraTia:040011")
                .WithData("databaseName", databaseName ?? string.Empty)
                .WithData("legalizedName", legalName);
        }

        return legalName;
    }

    /// <summary>缺省值取自 ConnectionStrings:Default（平台库 host）。</summary>
    protected virtual PostgresConnectionStringParts ResolveDefaults()
    {
        // Parsed on each call rather than cached.
        return PostgresConnectionStringParts.Parse(_configuration.GetConnectionString("Default"));
    }

    /// <summary>
    /// Builds, but does not throw, the 040013 exception, so callers decide when to throw it.
    /// </summary>
    protected virtual BusinessException PlatformProtected(Guid tenantId)
    {
        return new BusinessException("RenraTia:040013")
            .WithData("tenantId", tenantId);
    }

    #endregion
}

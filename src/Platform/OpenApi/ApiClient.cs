/*
 * Models an OpenAPI client bound to exactly one user and stores only a hash of its secret, never
 * the secret itself. ApiClientSecret produces the credentials: Generate returns an 8-character
 * KeyId, a random secret and the hash meant for SecretHash. TryParse splits an incoming
 * 'KeyId.Secret' key, and Verify recomputes the hash to compare against SecretHash. CanBeUsed,
 * IsIpAllowed and Touch cover the remaining per-call checks and bookkeeping.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.Platform.OpenApi;

/// <summary>
/// 3 方调用客户端，专门服务开放 API 网关。
///
/// <para>把"绑定用户"作为强约束（1 个 client → 1 个 UserId），
/// 让现有的权限/数据隔离仍可生效。</para>
/// </summary>
public class ApiClient : FullAuditedAggregateRoot<Guid>
{
    public string Name { get; private set; } = null!;

    /// <summary>8 位 KeyId（明文）。</summary>
    public string KeyId { get; private set; } = null!;

    /// <summary>SHA256(KeyId + ":" + Secret) 的小写 hex。
    /// 私钥本体（32 字节 base64url）不入库。</summary>
    public string SecretHash { get; private set; } = null!;

    /// <summary>绑定账号。</summary>
    public Guid BoundUserId { get; private set; }

    public string? Description { get; private set; }

    /// <summary>允许调用的 IP 前缀白名单，逗号分隔；空 = 不限。</summary>
    public string? AllowedIps { get; private set; }

    /// <summary>持有的 OpenAPI 范围。</summary>
    public string? Scopes { get; private set; }

    public DateTime? ExpireTime { get; private set; }

    public bool IsActive { get; private set; }

    /// <summary>每次使用时刷新。运维用它判定长期未用 key。</summary>
    public DateTime? LastUsedTime { get; private set; }

    public long CallCount { get; private set; }

    protected ApiClient() { }

    public ApiClient(
        Guid id,
        string name,
        string keyId,
        string secretHash,
        Guid boundUserId,
        string? description = null,
        string? allowedIps = null,
        string? scopes = null,
        DateTime? expireTime = null,
        bool isActive = true)
        : base(id)
    {
        // The setters validate first, so a blank name, an over-long KeyId or an empty bound user
        // throws from the constructor.
        SetName(name);
        SetKeyId(keyId);
        // Expects the hex hash from ApiClientSecret.Hash, which is 64 characters and fits the 128
        // limit, not the raw secret.
        SecretHash = Check.NotNullOrWhiteSpace(secretHash, nameof(SecretHash), 128);
        SetBoundUser(boundUserId);
        Description = description;
        AllowedIps = allowedIps;
        Scopes = scopes;
        ExpireTime = expireTime;
        IsActive = isActive;
    }

    /// <summary>
    /// Leaves KeyId and SecretHash untouched, so editing a client does not change the key string
    /// its callers already hold.
    /// </summary>
    public ApiClient Update(
        string name,
        Guid boundUserId,
        string? description,
        string? allowedIps,
        string? scopes,
        DateTime? expireTime,
        bool isActive)
    {
        SetName(name);
        SetBoundUser(boundUserId);
        Description = description;
        AllowedIps = allowedIps;
        Scopes = scopes;
        ExpireTime = expireTime;
        IsActive = isActive;
        return this;
    }

    /// <summary>
    /// The new hash must be computed with this client's existing KeyId, because Verify hashes the
    /// KeyId together with the secret.
    /// </summary>
    public ApiClient ResetSecret(string secretHash)
    {
        SecretHash = Check.NotNullOrWhiteSpace(secretHash, nameof(SecretHash), 128);
        return this;
    }

    public ApiClient SetEnabled(bool isActive)
    {
        IsActive = isActive;
        return this;
    }

    public void Touch(DateTime now)
    {
        LastUsedTime = now;
        CallCount++;
    }

    /// <summary>
    /// A null ExpireTime never expires, and the comparison is strict, so at exactly ExpireTime the
    /// client is still usable.
    /// </summary>
    public bool IsExpired(DateTime now) => ExpireTime.HasValue && ExpireTime.Value < now;

    /// <summary>已启用且未过期 → 可用。</summary>
    public bool CanBeUsed(DateTime now) => IsActive && !IsExpired(now);

    /// <summary>IP 白名单检查。白名单为空 → 通过。</summary>
    public bool IsIpAllowed(string? ip)
    {
        if (string.IsNullOrWhiteSpace(AllowedIps))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(ip))
        {
            return false;
        }

        // 兼容 IPv6-mapped-IPv4（::ffff:1.2.3.4）。
        var normalized = ip.StartsWith("::ffff:", StringComparison.OrdinalIgnoreCase) ? ip[7..] : ip;
        foreach (var prefix in AllowedIps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (prefix == "*")
            {
                return true;
            }

            if (prefix.EndsWith("*", StringComparison.Ordinal))
            {
                if (normalized.StartsWith(prefix.TrimEnd('*'), StringComparison.Ordinal))
                {
                    return true;
                }

                continue;
            }

            if (string.Equals(prefix, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void SetName(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(Name), 128).Trim();
    }

    private void SetKeyId(string keyId)
    {
        KeyId = Check.NotNullOrWhiteSpace(keyId, nameof(KeyId), 32).Trim();
    }

    private void SetBoundUser(Guid userId)
    {
        // Guid.Empty is rejected with the BoundUserRequired business error, because the client
        // must act as a real user.
        if (userId == Guid.Empty)
        {
            throw new BusinessException("RenraTia:OpenApi:BoundUserRequired");
        }

        BoundUserId = userId;
    }
}

/// <summary>
/// API Key / Secret 生成与校验工具。私钥为 base64url 编码的 32 字节随机数，
/// KeyId 为 8 字符，兼顾可读性。
/// </summary>
public static class ApiClientSecret
{
    public const int KeyIdLength = 8;

    /// <summary>
    /// The secret exists only in this tuple; the hash cannot be turned back into it later.
    /// </summary>
    public static (string keyId, string secret, string hash) Generate()
    {
        var keyId = RandomString(KeyIdLength);
        var secret = Base64Url(RandomBytes(32));
        return (keyId, secret, Hash(keyId, secret));
    }

    /// <summary>只轮换 secret，KeyId 不变。</summary>
    public static string GenerateSecret() => Base64Url(RandomBytes(32));

    /// <summary>Hash 定义 = SHA256(KeyId + ":" + secret) 的 hex(Lower)。</summary>
    public static string Hash(string keyId, string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyId + ":" + secret))).ToLowerInvariant();

    public static bool Verify(string keyId, string secret, string expectedHash)
    {
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(expectedHash))
        {
            return false;
        }

        var computed = Hash(keyId, secret);

        // FixedTimeEquals takes the same time for equal-length inputs no matter which bytes
        // differ. The stored hash must be lowercase hex like the computed one, or the comparison
        // fails.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(computed),
            Encoding.ASCII.GetBytes(expectedHash));
    }

    /// <summary>API Key 形如 "{KeyId}.{Secret}"。</summary>
    public static bool TryParse(string? apiKey, out string keyId, out string secret)
    {
        keyId = string.Empty;
        secret = string.Empty;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return false;
        }

        // Splits at the first dot, and base64url secrets contain no dot: 'ab23cdef.Xy_-9' gives
        // keyId 'ab23cdef' and secret 'Xy_-9', while '.abc' and 'abc.' are rejected.
        var dot = apiKey.IndexOf('.', StringComparison.Ordinal);
        if (dot <= 0 || dot == apiKey.Length - 1)
        {
            return false;
        }

        keyId = apiKey[..dot].Trim();
        secret = apiKey[(dot + 1)..].Trim();
        return keyId.Length > 0 && secret.Length > 0;
    }

    private static byte[] RandomBytes(int length)
    {
        var buffer = new byte[length];
        RandomNumberGenerator.Fill(buffer);
        return buffer;
    }

    private static string RandomString(int length)
    {
        // The alphabet has 32 characters, with no l, o, 0 or 1. Since 256 is a multiple of 32,
        // each random byte modulo 32 picks every character with equal chance.
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        var buf = RandomBytes(length);
        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            chars[i] = alphabet[buf[i] % alphabet.Length];
        }

        return new string(chars);
    }

    /// <summary>
    /// 32 bytes encode to 44 base64 characters ending in one '='. Swapping '+' and '/' and trimming
    /// the padding gives a 43-character URL-safe secret.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}

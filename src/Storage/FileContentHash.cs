/*
 * Computes SHA-256 content hashes as lowercase hex, either from bytes already in memory or by
 * reading a stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace RenraTia.Storage;

/// <summary>公共文件 ContentHash（SHA256 小写 hex，64 字符）。</summary>
public static class FileContentHash
{
    public static string Compute(ReadOnlySpan<byte> content)
    {
        // 32 bytes is the SHA-256 digest size, and stackalloc avoids a heap allocation.
        Span<byte> hash = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(content, hash);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>流式计算；流不 dispose、Position 不重置。</summary>
    public static async Task<string> ComputeAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        using var sha = SHA256.Create();
        // Hashing starts at the stream's current Position, so rewind first if the stream was
        // partly read.
        var bytes = await sha.ComputeHashAsync(stream, cancellationToken);
        return Convert.ToHexStringLower(bytes);
    }
}

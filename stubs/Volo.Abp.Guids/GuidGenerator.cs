/*
 * Stand-in for Volo.Abp.Guids: a sequential GUID generator whose layout follows
 * AbpSequentialGuidGeneratorOptions.DefaultSequentialGuidType.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Guids;

public interface IGuidGenerator
{
    Guid Create();
}

public enum SequentialGuidType
{
    SequentialAsString,
    SequentialAsBinary,
    SequentialAtEnd
}

public class AbpSequentialGuidGeneratorOptions
{
    public SequentialGuidType? DefaultSequentialGuidType { get; set; }

    public SequentialGuidType GetDefaultSequentialGuidType() =>
        DefaultSequentialGuidType ?? SequentialGuidType.SequentialAtEnd;
}

public class SequentialGuidGenerator : IGuidGenerator, ITransientDependency
{
    private static long _lastTicks;
    private readonly AbpSequentialGuidGeneratorOptions _options;

    public SequentialGuidGenerator(IOptions<AbpSequentialGuidGeneratorOptions> options)
    {
        _options = options.Value;
    }

    public Guid Create()
    {
        var random = RandomNumberGenerator.GetBytes(10);
        // A strictly increasing tick count keeps GUIDs made in the same tick in creation order.
        long ticks, last;
        do
        {
            last = System.Threading.Interlocked.Read(ref _lastTicks);
            // Stamps here are in microseconds and rise by one on every call across all instances.
            // ABP stamps milliseconds, so GUIDs made in the same millisecond share a stamp there.
            ticks = Math.Max(DateTime.UtcNow.Ticks / 10, last + 1);
        } while (System.Threading.Interlocked.CompareExchange(ref _lastTicks, ticks, last) != last);

        var stamp = BitConverter.GetBytes(ticks);
        Array.Reverse(stamp);
        var bytes = new byte[16];
        var type = _options.GetDefaultSequentialGuidType();
        if (type == SequentialGuidType.SequentialAtEnd)
        {
            Buffer.BlockCopy(random, 0, bytes, 0, 10);
            Buffer.BlockCopy(stamp, 2, bytes, 10, 6);
            return new Guid(bytes);
        }

        Buffer.BlockCopy(stamp, 2, bytes, 0, 6);
        Buffer.BlockCopy(random, 0, bytes, 6, 10);
        if (type == SequentialGuidType.SequentialAsString && BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes, 0, 4);
            Array.Reverse(bytes, 4, 2);
        }

        return new Guid(bytes);
    }
}

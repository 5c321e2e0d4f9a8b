/*
 * Stand-in for Yitter.IdGenerator: a snowflake-style 64-bit id generator. An id is the milliseconds
 * since BaseTime, then the worker id, then a sequence number within the millisecond. Ids from one
 * generator strictly increase; when a millisecond's sequence numbers run out it waits for the next
 * millisecond, and a clock that steps back is held at the last millisecond used.
 */
using System;
using System.Threading;

namespace Yitter.IdGenerator;

public class IdGeneratorOptions
{
    public ushort WorkerId { get; set; }

    /// <summary>Bits for the worker id; WorkerId must fit in them.</summary>
    public byte WorkerIdBitLength { get; set; } = 6;

    /// <summary>Bits for the sequence within one millisecond.</summary>
    public byte SeqBitLength { get; set; } = 6;

    /// <summary>The time ids count from (UTC).</summary>
    public DateTime BaseTime { get; set; } = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public IdGeneratorOptions()
    {
    }

    public IdGeneratorOptions(ushort workerId)
    {
        WorkerId = workerId;
    }
}

public interface IIdGenerator
{
    long NewLong();
}

public class DefaultIdGenerator : IIdGenerator
{
    private readonly object _lock = new();
    private readonly long _baseTimeMs;
    private readonly long _workerPart;
    private readonly int _timestampShift;
    private readonly long _maxSequence;
    private long _lastTimestamp = -1;
    private long _sequence;

    public DefaultIdGenerator(IdGeneratorOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        if (options.WorkerIdBitLength < 1 || options.SeqBitLength < 1 ||
            options.WorkerIdBitLength + options.SeqBitLength > 22)
        {
            throw new ArgumentException("WorkerIdBitLength and SeqBitLength must be at least 1 and at most 22 together.");
        }

        var maxWorkerId = (1 << options.WorkerIdBitLength) - 1;
        if (options.WorkerId > maxWorkerId)
        {
            throw new ArgumentException($"WorkerId must lie within 0 to {maxWorkerId} for WorkerIdBitLength {options.WorkerIdBitLength}.");
        }

        if (options.BaseTime > DateTime.UtcNow)
        {
            throw new ArgumentException("BaseTime must not lie in the future.");
        }

        _baseTimeMs = new DateTimeOffset(DateTime.SpecifyKind(options.BaseTime, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        _workerPart = (long)options.WorkerId << options.SeqBitLength;
        _timestampShift = options.WorkerIdBitLength + options.SeqBitLength;
        _maxSequence = (1L << options.SeqBitLength) - 1;
    }

    public long NewLong()
    {
        lock (_lock)
        {
            var timestamp = Math.Max(CurrentTimestamp(), _lastTimestamp);
            if (timestamp == _lastTimestamp)
            {
                _sequence++;
                if (_sequence > _maxSequence)
                {
                    // This millisecond's numbers are used up: wait for the clock to move on.
                    var spin = new SpinWait();
                    while ((timestamp = CurrentTimestamp()) <= _lastTimestamp)
                    {
                        spin.SpinOnce();
                    }

                    _sequence = 0;
                }
            }
            else
            {
                _sequence = 0;
            }

            _lastTimestamp = timestamp;
            return (timestamp << _timestampShift) | _workerPart | _sequence;
        }
    }

    private long CurrentTimestamp() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _baseTimeMs;
}

public static class YitIdHelper
{
    private static IIdGenerator? _idGenerator;

    /// <summary>Sets the process-wide generator; call once at start-up, before the first id.</summary>
    public static void SetIdGenerator(IdGeneratorOptions options)
    {
        _idGenerator = new DefaultIdGenerator(options);
    }

    public static long NextId()
    {
        var generator = _idGenerator ??
                        throw new InvalidOperationException("Call YitIdHelper.SetIdGenerator before NextId.");
        return generator.NewLong();
    }
}

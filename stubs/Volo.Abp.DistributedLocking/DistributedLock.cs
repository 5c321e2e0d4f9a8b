/*
 * Stand-in for Volo.Abp.DistributedLocking: IAbpDistributedLock as an in-process named lock. A name
 * is held by one handle at a time; TryAcquireAsync waits up to the timeout and gives null when the
 * lock stays taken.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.DistributedLocking;

public interface IAbpDistributedLockHandle : IAsyncDisposable
{
}

public interface IAbpDistributedLock
{
    Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default,
        CancellationToken cancellationToken = default);
}

public class LocalAbpDistributedLock : IAbpDistributedLock, ISingletonDependency
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    public async Task<IAbpDistributedLockHandle?> TryAcquireAsync(string name, TimeSpan timeout = default,
        CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(name, _ => new SemaphoreSlim(1, 1));
        return await semaphore.WaitAsync(timeout, cancellationToken) ? new Handle(semaphore) : null;
    }

    private sealed class Handle : IAbpDistributedLockHandle
    {
        private SemaphoreSlim? _semaphore;

        public Handle(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange(ref _semaphore, null)?.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/*
 * Stand-in for Volo.Abp.Uow. The in-memory store writes at once, so a unit of work only marks a
 * scope: Begin nests, Current is the innermost open one, and Complete/SaveChanges have nothing
 * left to flush.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Uow;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
public class UnitOfWorkAttribute : Attribute
{
    public bool? IsTransactional { get; set; }

    public UnitOfWorkAttribute()
    {
    }

    public UnitOfWorkAttribute(bool isTransactional)
    {
        IsTransactional = isTransactional;
    }
}

public interface IUnitOfWork : IDisposable
{
    Guid Id { get; }
    bool IsCompleted { get; }
    IUnitOfWork? Outer { get; }
    Task SaveChangesAsync(CancellationToken cancellationToken = default);
    Task CompleteAsync(CancellationToken cancellationToken = default);
}

public interface IUnitOfWorkManager
{
    IUnitOfWork? Current { get; }
    IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, System.Data.IsolationLevel? isolationLevel = null, int? timeout = null);
}

public class UnitOfWorkManager : IUnitOfWorkManager, ISingletonDependency
{
    private static readonly AsyncLocal<UnitOfWork?> Ambient = new();

    public IUnitOfWork? Current => Ambient.Value;

    /// <summary>
    /// Every call opens a new innermost scope and the options are ignored. In ABP, Begin without
    /// requiresNew inside an open unit of work returns a child that shares the outer one.
    /// </summary>
    public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false, System.Data.IsolationLevel? isolationLevel = null, int? timeout = null)
    {
        var unitOfWork = new UnitOfWork(Ambient.Value);
        Ambient.Value = unitOfWork;
        unitOfWork.Disposed += () => Ambient.Value = unitOfWork.Outer as UnitOfWork;
        return unitOfWork;
    }

    private class UnitOfWork : IUnitOfWork
    {
        public event Action? Disposed;

        public UnitOfWork(IUnitOfWork? outer)
        {
            Outer = outer;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public bool IsCompleted { get; private set; }
        public IUnitOfWork? Outer { get; }

        public Task SaveChangesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task CompleteAsync(CancellationToken cancellationToken = default)
        {
            IsCompleted = true;
            return Task.CompletedTask;
        }

        public void Dispose() => Disposed?.Invoke();
    }
}

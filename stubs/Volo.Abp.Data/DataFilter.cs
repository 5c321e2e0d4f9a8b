/*
 * Stand-in for Volo.Abp.Data's data filters: each filter (IMultiTenant, ISoftDelete…) is on unless
 * disabled; Disable/Enable hold for the current async flow until the returned handle is disposed.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Data;

public interface IDataFilter
{
    IDisposable Enable<TFilter>() where TFilter : class;
    IDisposable Disable<TFilter>() where TFilter : class;
    bool IsEnabled<TFilter>() where TFilter : class;
}

public interface IDataFilter<TFilter> where TFilter : class
{
    IDisposable Enable();
    IDisposable Disable();
    bool IsEnabled { get; }
}

public class DataFilter : IDataFilter, ISingletonDependency
{
    private static readonly AsyncLocal<ImmutableDictionary<Type, bool>> States = new();

    public IDisposable Enable<TFilter>() where TFilter : class => Set(typeof(TFilter), true);

    public IDisposable Disable<TFilter>() where TFilter : class => Set(typeof(TFilter), false);

    public bool IsEnabled<TFilter>() where TFilter : class =>
        States.Value == null || !States.Value.TryGetValue(typeof(TFilter), out var enabled) || enabled;

    private static IDisposable Set(Type filter, bool enabled)
    {
        var previous = States.Value ?? ImmutableDictionary<Type, bool>.Empty;
        States.Value = previous.SetItem(filter, enabled);
        return new DisposeAction(() => States.Value = previous);
    }
}

public class DataFilter<TFilter> : IDataFilter<TFilter>, ITransientDependency where TFilter : class
{
    private readonly IDataFilter _filter;

    public DataFilter(IDataFilter filter)
    {
        _filter = filter;
    }

    public IDisposable Enable() => _filter.Enable<TFilter>();
    public IDisposable Disable() => _filter.Disable<TFilter>();
    public bool IsEnabled => _filter.IsEnabled<TFilter>();
}

/*
 * Stand-in for Volo.Abp.Settings' definition manager and options: AbpSettingOptions lists the
 * definition provider types (every SettingDefinitionProvider registered in the container, the
 * framework's own first), and the manager runs them once, in that order, on one shared context, so
 * a later provider can read and change what an earlier one defined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp.Collections;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Settings;

public class AbpSettingOptions
{
    /// <summary>Definition provider types, run in this order.</summary>
    public ITypeList<ISettingDefinitionProvider> DefinitionProviders { get; } = new TypeList<ISettingDefinitionProvider>();
}

public interface ISettingDefinitionManager
{
    /// <summary>The definition, or an <see cref="AbpException"/> when no provider defines the name.</summary>
    SettingDefinition Get(string name);

    SettingDefinition? GetOrNull(string name);

    IReadOnlyList<SettingDefinition> GetAll();
}

public class SettingDefinitionManager : ISettingDefinitionManager, ISingletonDependency
{
    private readonly Lazy<Dictionary<string, SettingDefinition>> _definitions;

    public SettingDefinitionManager(IOptions<AbpSettingOptions> options, IServiceScopeFactory scopeFactory)
    {
        _definitions = new Lazy<Dictionary<string, SettingDefinition>>(
            () => CreateDefinitions(options.Value, scopeFactory), isThreadSafe: true);
    }

    public SettingDefinition Get(string name)
    {
        Check.NotNull(name, nameof(name));
        return GetOrNull(name) ?? throw new AbpException("Undefined setting: " + name);
    }

    public SettingDefinition? GetOrNull(string name) =>
        _definitions.Value.TryGetValue(name, out var definition) ? definition : null;

    public IReadOnlyList<SettingDefinition> GetAll() => _definitions.Value.Values.ToList();

    private static Dictionary<string, SettingDefinition> CreateDefinitions(
        AbpSettingOptions options, IServiceScopeFactory scopeFactory)
    {
        var context = new SettingDefinitionContext();
        using var scope = scopeFactory.CreateScope();
        foreach (var providerType in options.DefinitionProviders)
        {
            var provider = (ISettingDefinitionProvider)(scope.ServiceProvider.GetService(providerType) ??
                                                        ActivatorUtilities.CreateInstance(scope.ServiceProvider, providerType));
            provider.Define(context);
        }

        return context.Settings;
    }
}

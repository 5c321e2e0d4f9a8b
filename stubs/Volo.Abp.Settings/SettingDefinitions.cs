/*
 * Stand-in for Volo.Abp.Settings' definitions: a setting definition (name, default, display name,
 * visibility, inheritance, encryption), the context the definition providers add to and read from,
 * and the provider base class that every module's settings provider derives from.
 */
using System.Collections.Generic;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Localization;

namespace Volo.Abp.Settings;

public class SettingDefinition
{
    public string Name { get; }

    /// <summary>The value used when no level stores one; a later provider may change it.</summary>
    public string? DefaultValue { get; set; }

    public ILocalizableString? DisplayName { get; set; }
    public ILocalizableString? Description { get; set; }
    public bool IsVisibleToClients { get; set; }

    /// <summary>When false, a tenant without its own value gets the default, not the global value.</summary>
    public bool IsInherited { get; set; }

    /// <summary>When true, stored values are kept encrypted and decrypted on read.</summary>
    public bool IsEncrypted { get; set; }

    public SettingDefinition(
        string name,
        string? defaultValue = null,
        ILocalizableString? displayName = null,
        ILocalizableString? description = null,
        bool isVisibleToClients = false,
        bool isInherited = true,
        bool isEncrypted = false)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        DefaultValue = defaultValue;
        DisplayName = displayName;
        Description = description;
        IsVisibleToClients = isVisibleToClients;
        IsInherited = isInherited;
        IsEncrypted = isEncrypted;
    }

    public override string ToString() => $"[SettingDefinition {Name}]";
}

public interface ISettingDefinitionContext
{
    /// <summary>A definition added by this or an earlier provider, or null.</summary>
    SettingDefinition? GetOrNull(string name);

    void Add(params SettingDefinition[] definitions);
}

public class SettingDefinitionContext : ISettingDefinitionContext
{
    /// <summary>Definitions by name, in the order they were added.</summary>
    public Dictionary<string, SettingDefinition> Settings { get; } = new();

    public SettingDefinition? GetOrNull(string name) =>
        Settings.TryGetValue(name, out var definition) ? definition : null;

    public void Add(params SettingDefinition[] definitions)
    {
        foreach (var definition in definitions)
        {
            if (Settings.ContainsKey(definition.Name))
            {
                throw new AbpException($"The setting {definition.Name} is already defined.");
            }

            Settings[definition.Name] = definition;
        }
    }
}

public interface ISettingDefinitionProvider
{
    void Define(ISettingDefinitionContext context);
}

/// <summary>
/// Derived classes are registered by convention and collected by <see cref="SettingDefinitionManager"/>.
/// </summary>
public abstract class SettingDefinitionProvider : ISettingDefinitionProvider, ITransientDependency
{
    public abstract void Define(ISettingDefinitionContext context);
}

/*
 * Stand-in for Volo.Abp.Localization's resources and languages: AbpLocalizationOptions holds the
 * resources by name (each with its contributors, asked from the last added to the first) and the
 * language list; ILanguageProvider's default answer is that list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization;

/// <summary>A source of texts for one resource; a later contributor overrides an earlier one.</summary>
public interface ILocalizationResourceContributor
{
    /// <summary>True when the texts can change while the application runs.</summary>
    bool IsDynamic { get; }

    void Initialize(LocalizationResourceInitializationContext context);

    LocalizedString GetOrNull(string cultureName, string name);

    void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary);

    Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary);

    Task<IEnumerable<string>> GetSupportedCulturesAsync();
}

public class LocalizationResourceInitializationContext
{
    public LocalizationResource Resource { get; }
    public IServiceProvider ServiceProvider { get; }

    public LocalizationResourceInitializationContext(LocalizationResource resource, IServiceProvider serviceProvider)
    {
        Resource = resource;
        ServiceProvider = serviceProvider;
    }
}

/// <summary>
/// This stub keeps no base resources, unlike ABP's localization resources, which can inherit the
/// texts of other resources through their list of base resource names.
/// </summary>
public class LocalizationResource
{
    public Type ResourceType { get; }
    public string ResourceName { get; }
    public string? DefaultCultureName { get; set; }
    public List<ILocalizationResourceContributor> Contributors { get; } = new();

    public LocalizationResource(Type resourceType, string? defaultCultureName = null)
    {
        ResourceType = Check.NotNull(resourceType, nameof(resourceType));
        ResourceName = LocalizationResourceNameAttribute.GetName(resourceType);
        DefaultCultureName = defaultCultureName;
    }
}

/// <summary>The resources by resource name.</summary>
public class LocalizationResourceDictionary : Dictionary<string, LocalizationResource>
{
    public LocalizationResource Add<TResource>(string? defaultCultureName = null)
    {
        var resource = new LocalizationResource(typeof(TResource), defaultCultureName);
        if (ContainsKey(resource.ResourceName))
        {
            throw new AbpException($"The localization resource {resource.ResourceName} is already added.");
        }

        this[resource.ResourceName] = resource;
        return resource;
    }

    public LocalizationResource Get<TResource>() =>
        GetOrNull(typeof(TResource)) ?? throw new AbpException("Missing localization resource: " + typeof(TResource).FullName);

    public LocalizationResource? GetOrNull(Type resourceType) =>
        TryGetValue(LocalizationResourceNameAttribute.GetName(resourceType), out var resource) &&
        resource.ResourceType == resourceType
            ? resource
            : null;
}

public class AbpLocalizationOptions
{
    public LocalizationResourceDictionary Resources { get; } = new();
    public List<LanguageInfo> Languages { get; } = new();
}

public class LanguageInfo
{
    public string CultureName { get; }
    public string UiCultureName { get; }
    public string DisplayName { get; }

    public LanguageInfo(string cultureName, string? uiCultureName = null, string? displayName = null)
    {
        CultureName = Check.NotNullOrWhiteSpace(cultureName, nameof(cultureName));
        UiCultureName = string.IsNullOrWhiteSpace(uiCultureName) ? cultureName : uiCultureName;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? cultureName : displayName;
    }

    public override string ToString() => $"{DisplayName} ({CultureName})";
}

public interface ILanguageProvider
{
    Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync();
}

public class DefaultLanguageProvider : ILanguageProvider, ITransientDependency
{
    private readonly AbpLocalizationOptions _options;

    public DefaultLanguageProvider(IOptions<AbpLocalizationOptions> options)
    {
        _options = options.Value;
    }

    public Task<IReadOnlyList<LanguageInfo>> GetLanguagesAsync() =>
        Task.FromResult<IReadOnlyList<LanguageInfo>>(_options.Languages);
}

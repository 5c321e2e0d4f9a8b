/*
 * Stand-in for Volo.Abp.Localization's string localizer: for a resource registered in
 * AbpLocalizationOptions and the current UI culture (then its parent cultures, then the
 * resource's default culture) it asks the resource's contributors from the last added to the first
 * and takes the first text found; with none it answers the key itself. Contributors are
 * initialized once, when their resource's localizer is first made. Microsoft's IStringLocalizer<T>
 * reaches it through the factory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace Volo.Abp.Localization;

public class AbpStringLocalizerFactory : IStringLocalizerFactory
{
    private readonly AbpLocalizationOptions _options;
    private readonly IServiceProvider _serviceProvider;
    private readonly ConcurrentDictionary<Type, AbpResourceStringLocalizer> _localizers = new();
    private readonly object _initializeLock = new();

    public AbpStringLocalizerFactory(IOptions<AbpLocalizationOptions> options, IServiceProvider serviceProvider)
    {
        _options = options.Value;
        _serviceProvider = serviceProvider;
    }

    public IStringLocalizer Create(Type resourceSource) =>
        _localizers.GetOrAdd(resourceSource, type =>
        {
            var resource = _options.Resources.GetOrNull(type);
            if (resource != null)
            {
                lock (_initializeLock)
                {
                    foreach (var contributor in resource.Contributors)
                    {
                        contributor.Initialize(new LocalizationResourceInitializationContext(resource, _serviceProvider));
                    }
                }
            }

            return new AbpResourceStringLocalizer(resource);
        });

    public IStringLocalizer Create(string baseName, string location)
    {
        var resource = _options.Resources.TryGetValue(baseName, out var found) ? found : null;
        return resource != null ? Create(resource.ResourceType) : new AbpResourceStringLocalizer(null);
    }
}

public class AbpResourceStringLocalizer : IStringLocalizer
{
    private readonly LocalizationResource? _resource;

    public AbpResourceStringLocalizer(LocalizationResource? resource)
    {
        _resource = resource;
    }

    public LocalizedString this[string name]
    {
        get
        {
            Check.NotNull(name, nameof(name));
            if (_resource != null)
            {
                foreach (var cultureName in GetCultureNames())
                {
                    for (var i = _resource.Contributors.Count - 1; i >= 0; i--)
                    {
                        var text = _resource.Contributors[i].GetOrNull(cultureName, name);
                        if (text != null)
                        {
                            return text;
                        }
                    }
                }
            }

            return new LocalizedString(name, name, resourceNotFound: true);
        }
    }

    public LocalizedString this[string name, params object[] arguments]
    {
        get
        {
            var text = this[name];
            return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, text.Value, arguments),
                text.ResourceNotFound);
        }
    }

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
    {
        if (_resource == null)
        {
            return Array.Empty<LocalizedString>();
        }

        // From the least to the most specific culture, each contributor over the ones before it.
        var cultureNames = GetCultureNames().ToList();
        if (!includeParentCultures)
        {
            cultureNames = cultureNames.Take(1).ToList();
        }

        var dictionary = new Dictionary<string, LocalizedString>();
        for (var c = cultureNames.Count - 1; c >= 0; c--)
        {
            foreach (var contributor in _resource.Contributors)
            {
                contributor.Fill(cultureNames[c], dictionary);
            }
        }

        return dictionary.Values.ToList();
    }

    /// <summary>The current UI culture, its parents, then the resource's default culture.</summary>
    private IEnumerable<string> GetCultureNames()
    {
        var names = new List<string>();
        for (var culture = CultureInfo.CurrentUICulture;
             !string.IsNullOrEmpty(culture.Name);
             culture = culture.Parent)
        {
            names.Add(culture.Name);
        }

        if (!string.IsNullOrWhiteSpace(_resource?.DefaultCultureName) && !names.Contains(_resource.DefaultCultureName))
        {
            names.Add(_resource.DefaultCultureName);
        }

        return names;
    }
}

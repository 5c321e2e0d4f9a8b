/*
 * Stand-in for Volo.Abp.Localization's localizable strings: a text named in a localization resource
 * and translated later (setting display names use it), and the attribute that names a resource.
 */
using System;
using System.Reflection;
using Microsoft.Extensions.Localization;

namespace Volo.Abp.Localization;

public interface ILocalizableString
{
    LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory);
}

public class LocalizableString : ILocalizableString
{
    public Type? ResourceType { get; }
    public string Name { get; }

    public LocalizableString(Type? resourceType, string name)
    {
        ResourceType = resourceType;
        Name = Check.NotNullOrEmpty(name, nameof(name));
    }

    public static LocalizableString Create<TResource>(string name) => new(typeof(TResource), name);

    public LocalizedString Localize(IStringLocalizerFactory stringLocalizerFactory)
    {
        if (ResourceType == null)
        {
            return new LocalizedString(Name, Name, resourceNotFound: true);
        }

        return stringLocalizerFactory.Create(ResourceType)[Name];
    }

    public override string ToString() => Name;
}

/// <summary>Names a localization resource type; without it the type's full name is used.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class LocalizationResourceNameAttribute : Attribute
{
    public string Name { get; }

    public LocalizationResourceNameAttribute(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    public static string GetName(Type resourceType) =>
        resourceType.GetCustomAttribute<LocalizationResourceNameAttribute>()?.Name ?? resourceType.FullName!;
}

/*
 * Stand-in for Volo.Abp.BlobStoring's container name attribute: names the blob container that a
 * container marker type stands for; without it the type's full name is the container name.
 */
using System;
using System.Reflection;

namespace Volo.Abp.BlobStoring;

[AttributeUsage(AttributeTargets.Class)]
public class BlobContainerNameAttribute : Attribute
{
    public string Name { get; }

    public BlobContainerNameAttribute(string name)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
    }

    public static string GetContainerName<T>() => GetContainerName(typeof(T));

    public static string GetContainerName(Type type) =>
        type.GetCustomAttribute<BlobContainerNameAttribute>(true)?.Name ?? type.FullName!;
}

/*
 * Stands in for Volo.Abp.BlobStoring's BlobContainerNameAttribute: names the blob container a
 * marker class stands for.
 */
using System;

namespace Volo.Abp.BlobStoring;

[AttributeUsage(AttributeTargets.Class)]
public class BlobContainerNameAttribute : Attribute
{
    public string Name { get; }

    public BlobContainerNameAttribute(string name)
    {
        Name = name;
    }
}

/*
 * Decides a tenant's operating mode from facts read elsewhere: its database record (and whether it
 * sits on the host's server), its active domains, its platform slug and its newest subscription.
 * TenantModeFacts holds the inputs, TenantProfileModeResolution the result.
 */
using System;
using RenraTia.Platform.Saas;

namespace RenraTia.MultiTenancy;

/// <summary>Inputs of <see cref="TenantProfileModeResolver.Resolve"/>.</summary>
public class TenantModeFacts
{
    public bool HasDatabaseRow { get; set; }

    public TenantDatabaseStatus? DatabaseStatus { get; set; }

    public string? DatabaseServer { get; set; }

    /// <summary>Host of the host's own connection string; null when unknown.</summary>
    public string? HostServer { get; set; }

    public int ActiveDomainCount { get; set; }

    public int OwnDomainCount { get; set; }

    public bool IsPlatformSlug { get; set; }

    public SubscriptionStatus? SubscriptionState { get; set; }
}

/// <summary>A resolved operating mode; equal values mean nothing changed.</summary>
public record TenantProfileModeResolution(TenantDeploymentMode Mode, TenantEntryType? Entry, bool IsSubscribed);

public static class TenantProfileModeResolver
{
    public static TenantProfileModeResolution Resolve(TenantModeFacts facts)
    {
        // Only a ready database is the tenant's own; until then it runs in the shared one. A
        // database counts as on the host's server only when both hosts are known and equal.
        var mode = !facts.HasDatabaseRow || facts.DatabaseStatus != TenantDatabaseStatus.Ready
            ? TenantDeploymentMode.Shared
            : facts.HostServer != null && string.Equals(facts.DatabaseServer, facts.HostServer, StringComparison.OrdinalIgnoreCase)
                ? TenantDeploymentMode.Isolated
                : TenantDeploymentMode.Dedicated;

        TenantEntryType? entry = facts.OwnDomainCount > 0
            ? TenantEntryType.OwnDomain
            : facts.ActiveDomainCount > 0 || facts.IsPlatformSlug
                ? TenantEntryType.PlatformSubdomain
                : null;

        return new TenantProfileModeResolution(mode, entry, facts.SubscriptionState == SubscriptionStatus.Active);
    }
}

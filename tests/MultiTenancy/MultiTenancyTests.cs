/*
 * Multi-tenancy jobs through the application: tenant database records, tenant lookup by host,
 * tenant domain rules, publish scope expansion, the publish record and sync watermark, textbook
 * grants and the tenant profile backfill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.MultiTenancy;
using RenraTia.Platform.Saas;
using RenraTia.TextbookInfo;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Security.Encryption;
using Volo.Abp.TenantManagement;
using Xunit;

namespace RenraTia.Tests.MultiTenancy;

/// <summary>
/// Runs in the shared application collection, so these tests see the same database as the other
/// classes in it. Fresh Guids and UniqueName values keep one test's rows from clashing with rows
/// another test left behind.
/// </summary>
[Collection(AppCollection.Name)]
public class MultiTenancyTests
{
    private readonly RenraTiaFixture _fixture;

    public MultiTenancyTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Appends the first ten hex digits of a hyphen-free Guid to the prefix, so "db_" becomes a
    /// 13-character name. Ten hex digits (40 bits) make a clash within one run unlikely.
    /// </summary>
    private static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..10];

    [Fact]
    public async Task Database_record_is_created_from_defaults_updated_marked_and_deleted()
    {
        var manager = _fixture.Get<TenantDatabaseManager>();
        var tenantId = Guid.NewGuid();
        var name = UniqueName("School-");

        // The name is passed padded and with a hyphen. The assertion below expects it trimmed,
        // lower-cased and with '-' turned into '_', so " School-ab12 " becomes school_ab12.
        var database = await manager.CreateAsync(tenantId, $" {name} ");

        Assert.Equal(name.ToLowerInvariant().Replace('-', '_'), database.DatabaseName);
        // With no server, port or user name given, the record takes localhost, 5432 and postgres,
        // and it starts in Pending.
        Assert.Equal(("localhost", 5432, "postgres", TenantDatabaseStatus.Pending),
            (database.Server, database.Port, database.UserName, database.Status));
        // The default password is stored encrypted, so the stored column does not equal the plain
        // text.
        Assert.NotEqual("postgres", database.EncryptedPassword);
        // The connection string is rebuilt from the record with the password decrypted, then
        // followed by fixed timeout, pool size and error detail settings.
        Assert.Equal(
            $"Host=localhost;Port=5432;Database={database.DatabaseName};User ID=postgres;Password=postgres;" +
            "Timeout=15;Command Timeout=60;Maximum Pool Size=10;Include Error Detail=true",
            manager.BuildConnectionString(database));

        // Only the port is passed. The server, user and password keep their values, and the
        // password still decrypts to postgres afterwards.
        await manager.UpdateAsync(tenantId, database.DatabaseName, port: 6432);
        var updated = await manager.GetByTenantIdAsync(tenantId);
        Assert.Equal(("localhost", 6432), (updated.Server, updated.Port));
        Assert.Equal("postgres", manager.DecryptPassword(updated));
        // A password holding connection-string delimiters stays one value.
        await manager.UpdateAsync(tenantId, database.DatabaseName, plainPassword: "p;Pooling=false");
        // Parsing the built string back must yield the whole password, which shows
        // BuildConnectionString quotes or escapes the value rather than pasting it in.
        Assert.Equal("p;Pooling=false", PostgresConnectionStringParts.Parse(
            manager.BuildConnectionString(await manager.GetByTenantIdAsync(tenantId))).Password);

        // Status moves freely here: from Pending to Provisioning, then to Failed with a step name
        // and message, then to Ready with a version string. Each Mark call returns the saved
        // record.
        Assert.Equal(TenantDatabaseStatus.Provisioning, (await manager.MarkProvisioningAsync(tenantId)).Status);
        Assert.Equal(TenantDatabaseStatus.Failed, (await manager.MarkFailedAsync(tenantId, "Migrate", "boom")).Status);
        Assert.Equal(TenantDatabaseStatus.Ready, (await manager.MarkReadyAsync(tenantId, "v1")).Status);
        // GetListAsync is called with no tenant set and still contains this tenant's record.
        Assert.Contains(await manager.GetListAsync(), x => x.TenantId == tenantId);

        await manager.DeleteAsync(tenantId);
        Assert.Null(await manager.FindByTenantIdAsync(tenantId));
        // The record is gone for good, so the tenant can get one again.
        await manager.CreateAsync(tenantId, database.DatabaseName);
    }

    [Fact]
    public async Task Database_record_rules_give_their_business_errors()
    {
        var manager = _fixture.Get<TenantDatabaseManager>();
        var domains = _fixture.Get<IRepository<TenantDomain, Guid>>();
        var tenantId = Guid.NewGuid();
        var name = UniqueName("db_");
        // This record, with password "secret", is the one the rules below either collide with or
        // protect.
        await manager.CreateAsync(tenantId, name, plainPassword: "secret");

        // Runs the action, requires a BusinessException and hands back its Code, so each rule can
        // be checked in one line.
        async Task<string> Code(Func<Task> action) => (await Assert.ThrowsAsync<BusinessException>(action)).Code;

        // Code 040011 covers bad names: a name starting with a digit and a name of 64 characters
        // are both refused.
        Assert.Equal("RenraTia:040011", await Code(() => manager.CreateAsync(Guid.NewGuid(), "1st")));
        Assert.Equal("RenraTia:040011", await Code(() => manager.CreateAsync(Guid.NewGuid(), new string('a', 64))));
        // Code 040012 covers duplicates: a second record for the same tenant, and the same name in
        // upper case for another tenant. Names are therefore compared after lower-casing.
        Assert.Equal("RenraTia:040012", await Code(() => manager.CreateAsync(tenantId, UniqueName("db_"))));
        Assert.Equal("RenraTia:040012", await Code(() => manager.CreateAsync(Guid.NewGuid(), name.ToUpperInvariant())));
        // The same name on another server is another database.
        await manager.CreateAsync(Guid.NewGuid(), name, server: "db2.internal");

        // A password that no longer decrypts (pass phrase changed) is a business error, not a string.
        var foreign = new TenantDatabase(Guid.NewGuid(), tenantId, "localhost", 5432, name, "postgres",
            _fixture.Get<IStringEncryptionService>().Encrypt("secret", passPhrase: "rotated"), null, TenantDatabaseStatus.Pending);
        // The password was encrypted with another pass phrase, so decrypting it fails and
        // BuildConnectionString raises 040014. Task.FromResult only lets the synchronous call fit
        // the async Code helper; the exception is thrown when the lambda runs.
        Assert.Equal("RenraTia:040014", await Code(() => Task.FromResult(manager.BuildConnectionString(foreign))));

        // A tenant owning a platform domain keeps its database name, server and record.
        await domains.InsertAsync(new TenantDomain(Guid.NewGuid(), tenantId, UniqueName("p") + ".example.com",
            TenantEntryType.PlatformSubdomain, isActive: false, isPlatformDomain: true), autoSave: true);
        // Once the tenant owns a platform domain, even an inactive one, three things raise 040013:
        // changing the database name, changing the server and deleting the record.
        Assert.Equal("RenraTia:040013", await Code(() => manager.UpdateAsync(tenantId, UniqueName("db_"))));
        Assert.Equal("RenraTia:040013", await Code(() => manager.UpdateAsync(tenantId, name, server: "db3.internal")));
        Assert.Equal("RenraTia:040013", await Code(() => manager.DeleteAsync(tenantId)));
        // Changing only the port and password, with the name and server unchanged, is still
        // allowed for such a tenant.
        await manager.UpdateAsync(tenantId, name, port: 6543, plainPassword: "changed");
        Assert.Equal("changed", manager.DecryptPassword(await manager.GetByTenantIdAsync(tenantId)));
    }

    [Fact]
    public async Task Lookup_finds_active_domains_by_normalised_host_and_caches_until_invalidated()
    {
        var lookup = _fixture.Get<ITenantDomainLookup>();
        var domains = _fixture.Get<IRepository<TenantDomain, Guid>>();
        var tenantId = Guid.NewGuid();
        var host = UniqueName("s") + ".example.com";

        // A blank or whitespace-only host gives null without any match.
        Assert.Null(await lookup.FindByHostAsync(" \t"));
        Assert.Null(await lookup.FindByHostAsync(host));
        // The domain is inserted straight through the repository, so the lookup is not told and
        // keeps its cached miss.
        var domain = await domains.InsertAsync(new TenantDomain(Guid.NewGuid(), tenantId, host, TenantEntryType.OwnDomain), autoSave: true);
        Assert.Null(await lookup.FindByHostAsync(host)); // the miss is cached

        // Invalidation is given the host upper-cased and with a port, yet it still clears the
        // cached miss. It therefore normalises the host the same way the lookup does.
        await lookup.InvalidateAsync(host.ToUpperInvariant() + ":443");
        // Running under an unrelated tenant still finds the domain of tenantId, so the lookup is
        // not narrowed to the current tenant.
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            // Surrounding spaces, upper case and the port are all stripped before matching.
            var info = await lookup.FindByHostAsync($" {host.ToUpperInvariant()}:8080 ");
            Assert.Equal((tenantId, TenantEntryType.OwnDomain), (info!.TenantId, info.Entry));
        }

        // Deactivating changes the row, but the cached hit stays until it is invalidated. After
        // that, the inactive domain is no longer returned.
        await domains.UpdateAsync(domain.Deactivate(), autoSave: true);
        Assert.NotNull(await lookup.FindByHostAsync(host)); // the hit is cached
        await lookup.InvalidateAsync(host);
        Assert.Null(await lookup.FindByHostAsync(host));
    }

    [Fact]
    public void Domain_rules_check_hosts_and_keep_redirects_lower_case()
    {
        // The constructor refuses a blank host and a 254-character host, and ChangeHost applies
        // the same length rule.
        Assert.ThrowsAny<ArgumentException>(() => new TenantDomain(Guid.NewGuid(), Guid.NewGuid(), " ", TenantEntryType.OwnDomain));
        Assert.ThrowsAny<ArgumentException>(() => new TenantDomain(Guid.NewGuid(), Guid.NewGuid(), new string('a', 254), TenantEntryType.OwnDomain));
        var domain = new TenantDomain(Guid.NewGuid(), Guid.NewGuid(), "a.example.com", TenantEntryType.PlatformSubdomain);
        Assert.ThrowsAny<ArgumentException>(() => domain.ChangeHost(new string('a', 254)));

        // Every changing method returns the domain itself, which lets the calls chain. The
        // redirect target comes back trimmed and lower-cased.
        domain.Deactivate().SetPrimary(true).ChangeHost("b.example.com").ChangeEntry(TenantEntryType.OwnDomain)
            .SetRedirectTarget("  WWW.Example.com ").SetCertificateExpiresAt(new DateTime(2030, 1, 1)).MarkResolveFailed(DateTime.UtcNow);
        Assert.Equal((false, true, "b.example.com", TenantEntryType.OwnDomain, "www.example.com"),
            (domain.IsActive, domain.IsPrimary, domain.Host, domain.Entry, domain.RedirectToHost));
        // Two hundred fifty letters followed by spaces is refused as a redirect target.
        Assert.ThrowsAny<ArgumentException>(() => domain.SetRedirectTarget(new string('a', 250) + "    "));

        // A blank redirect target clears the value to null rather than storing spaces.
        // ClearResolveFailure resets the time that MarkResolveFailed set.
        domain.Activate().SetRedirectTarget(" ").ClearResolveFailure();
        Assert.Equal((true, null, null), (domain.IsActive, domain.RedirectToHost, domain.LastResolveFailedAt));
    }

    [Fact]
    public async Task Scope_expansion_picks_textbooks_and_their_volumes_units_subjects_and_publishers()
    {
        var houses = new List<PublishingHouse>();
        var subjects = new List<Subject>();
        var textbooks = new List<Textbook>();
        var volumes = new List<Volume>();
        var units = new List<Unit>();
        // Builds two separate chains, each made of a publishing house, subject, textbook, volume
        // and unit that share index i. Every expansion below can then be checked against exactly
        // one chain.
        for (var i = 0; i < 2; i++)
        {
            houses.Add(await _fixture.Get<IRepository<PublishingHouse, int>>().InsertAsync(new PublishingHouse(UniqueName("House"), i), autoSave: true));
            subjects.Add(await _fixture.Get<IRepository<Subject, int>>().InsertAsync(new Subject(UniqueName("Subject")), autoSave: true));
            textbooks.Add(await _fixture.Get<IRepository<Textbook, int>>().InsertAsync(
                new Textbook(subjects[i].Id, houses[i].Id, UniqueName("Book"), "Bk", i, true, 1), autoSave: true));
            volumes.Add(await _fixture.Get<IRepository<Volume, int>>().InsertAsync(
                new Volume(textbooks[i].Id, subjects[i].Id, UniqueName("Volume"), "Vol", i, Guid.NewGuid(), true, i, 1, 1), autoSave: true));
            units.Add(await _fixture.Get<IRepository<Unit, int>>().InsertAsync(
                new Unit(volumes[i].Id, textbooks[i].Id, subjects[i].Id, UniqueName("Unit"), "Un", i, Guid.NewGuid(), true, i), autoSave: true));
        }

        // The expander is static and works on the lists passed in, not on the database, so rows
        // other tests added take no part.
        ContentScopeExpansion Expand(ContentPublishScopeType type, string? value) =>
            ContentPublishScopeExpander.Expand(type, value, houses, subjects, textbooks, volumes, units);

        // AllTextbooks ignores the value and takes every textbook given, together with each
        // related house, subject, volume and unit: two of each here.
        var all = Expand(ContentPublishScopeType.AllTextbooks, null);
        Assert.Equal(textbooks.Select(x => x.Id), all.TextbookIds);
        Assert.Equal((2, 2, 2, 2), (all.PublishingHouses.Count, all.Subjects.Count, all.Volumes.Count, all.Units.Count));

        // The Subject value has spaces, an empty entry and an id that no subject has. The empty
        // entry is skipped and the unknown id matches nothing, which leaves only chain 1.
        var bySubject = Expand(ContentPublishScopeType.Subject, $" {subjects[1].Id}, ,{int.MaxValue}");
        Assert.Equal(new[] { textbooks[1].Id }, bySubject.TextbookIds);
        Assert.Equal((houses[1], subjects[1], volumes[1], units[1]),
            (bySubject.PublishingHouses.Single(), bySubject.Subjects.Single(), bySubject.Volumes.Single(), bySubject.Units.Single()));

        // Repeating an id does not repeat rows: the textbook scope still yields one subject, one
        // house and one unit.
        var byTextbook = Expand(ContentPublishScopeType.Textbook, $"{textbooks[0].Id},{textbooks[0].Id}");
        Assert.Equal((subjects[0].Id, houses[0], units[0]),
            (byTextbook.SubjectIds.Single(), byTextbook.PublishingHouses.Single(), byTextbook.Units.Single()));

        // Entries are trimmed and empty ones skipped, while order and negative numbers are kept,
        // so " 1,,3 , -7" gives 1, 3, -7.
        Assert.Equal(new[] { 1, 3, -7 }, ContentPublishScopeExpander.ParseScopeIds(" 1,,3 , -7"));
        // Any entry that is not an integer makes the whole value invalid.
        Assert.Throws<ArgumentException>(() => ContentPublishScopeExpander.ParseScopeIds("1,x"));
        // A Textbook scope whose value holds only blanks has no id left and is refused.
        Assert.Throws<ArgumentException>(() => Expand(ContentPublishScopeType.Textbook, " , "));
        // Even the All type refuses a value that does not parse.
        Assert.Throws<ArgumentException>(() => Expand(ContentPublishScopeType.All, "1,x"));
    }

    [Fact]
    public async Task Publish_record_counts_finishes_and_goes_stale_and_watermarks_and_grants_are_kept()
    {
        var started = DateTime.UtcNow;
        // A scope of All must come without a value, and a Subject scope must have a non-blank one.
        Assert.Throws<ArgumentException>(() => new ContentPublishRecord(Guid.NewGuid(), "B1", started, ContentPublishScopeType.All, "1", 1));
        Assert.Throws<ArgumentException>(() => new ContentPublishRecord(Guid.NewGuid(), "B1", started, ContentPublishScopeType.Subject, " ", 1));
        // The value is trimmed to "12" and the negative total of -3 is raised to 0. A new record
        // starts Running.
        var record = new ContentPublishRecord(Guid.NewGuid(), "B1", started, ContentPublishScopeType.Textbook, " 12 ", -3);
        Assert.Equal(("12", 0, ContentPublishStatus.Running), (record.ScopeValue, record.Total, record.Status));

        // With nothing counted yet, ResolveStatus answers PartialFailed. Counters (6, 5, 1) also
        // give PartialFailed, while (5, 5, -1) resolve to Completed.
        Assert.Equal(ContentPublishStatus.PartialFailed, record.ResolveStatus());
        Assert.Equal(ContentPublishStatus.PartialFailed, record.UpdateCounters(6, 5, 1).ResolveStatus());
        Assert.Equal(ContentPublishStatus.Completed, record.UpdateCounters(5, 5, -1).ResolveStatus());
        // A running record counts as stale once 30 minutes have passed since it started: at 29
        // minutes it is not, and at exactly 30 it is.
        Assert.False(record.IsStaleRunning(started.AddMinutes(29)));
        Assert.True(record.IsStaleRunning(started.AddMinutes(30)));
        // MarkStale ends the record as PartialFailed at the given time, even though its counters
        // would resolve to Completed. A finished record is never stale again.
        record.MarkStale(started.AddMinutes(30));
        Assert.Equal((ContentPublishStatus.PartialFailed, started.AddMinutes(30)), (record.Status, record.FinishedAt));
        Assert.False(record.IsStaleRunning(started.AddHours(1)));
        // MarkFinished returns the record, so it can be saved in the same call.
        await _fixture.Get<IRepository<ContentPublishRecord, Guid>>().InsertAsync(
            record.MarkFinished(record.ResolveStatus(), started.AddMinutes(31)), autoSave: true);

        // UpdateVersion accepts the same number the state was created with (7), sets
        // ContentVersion and SyncedAt, and returns the state. Another number (8) is refused.
        var state = new ContentSyncState(Guid.NewGuid(), "school_a", 7, "v1", started);
        Assert.Equal(("v2", started.AddDays(1)), (state.UpdateVersion(7, "v2", started.AddDays(1)).ContentVersion, state.SyncedAt));
        Assert.Throws<ArgumentException>(() => state.UpdateVersion(8, "v3", started));

        var grants = _fixture.Get<IRepository<TenantTextbookGrant, Guid>>();
        var tenantId = Guid.NewGuid();
        // The grant is given no tenant id in its constructor; the insert fills TenantId from the
        // current tenant.
        using (_fixture.Tenant(tenantId))
        {
            await grants.InsertAsync(new TenantTextbookGrant(Guid.NewGuid(), 7), autoSave: true);
            Assert.Equal(tenantId, (await grants.FirstOrDefaultAsync(x => x.TextbookId == 7))!.TenantId);
        }

        // A different tenant sees an empty list, so grants are filtered by the current tenant.
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            Assert.Empty(await grants.GetListAsync());
        }
    }

    [Fact]
    public async Task Profile_seed_backfills_every_tenant_and_corrects_only_changed_modes()
    {
        var profiles = _fixture.Get<IRepository<TenantProfile, Guid>>();
        var tenants = _fixture.Get<ITenantRepository>();
        var databases = _fixture.Get<TenantDatabaseManager>();
        var seed = _fixture.Get<TenantProfileDataSeedContributor>();

        // The start backfilled the configured tenant with its configured brand.
        var demo = await tenants.FindByNameAsync("DEMO");
        // The host start-up already ran the seed, so the DEMO tenant has a profile with its
        // configured brand, Backfill decisions and the platform subdomain entry.
        var demoProfile = await profiles.GetAsync(x => x.TenantId == demo!.Id);
        Assert.Equal(("Demo School", "Backfill", TenantEntryType.PlatformSubdomain), (demoProfile.BrandName, demoProfile.Decisions, demoProfile.Entry));

        var tenant = await tenants.InsertAsync(await _fixture.Get<TenantManager>().CreateAsync(UniqueName("t")), autoSave: true);
        var name = UniqueName("db_");
        await databases.CreateAsync(tenant.Id, name);
        // The new tenant's database record is still Pending, so this host seed gives it a Shared,
        // unsubscribed profile.
        await seed.SeedAsync(new DataSeedContext());
        var profile = await profiles.GetAsync(x => x.TenantId == tenant.Id);
        Assert.Equal((TenantDeploymentMode.Shared, false), (profile.Mode, profile.IsSubscribed));

        // Once the database is Ready, re-seeding changes the same profile to Isolated.
        await databases.MarkReadyAsync(tenant.Id);
        await seed.SeedAsync(new DataSeedContext());
        Assert.Equal(TenantDeploymentMode.Isolated, (await profiles.GetAsync(profile.Id)).Mode);

        // Moving the database to another server, adding an own domain and adding a subscription
        // make the next host seed choose Dedicated, OwnDomain and subscribed.
        await databases.UpdateAsync(tenant.Id, name, server: "db2.internal");
        await _fixture.Get<IRepository<TenantDomain, Guid>>().InsertAsync(
            new TenantDomain(Guid.NewGuid(), tenant.Id, UniqueName("own") + ".example.org", TenantEntryType.OwnDomain), autoSave: true);
        using (_fixture.Tenant(tenant.Id))
        {
            await _fixture.Get<IRepository<TenantSubscription, Guid>>().InsertAsync(
                new TenantSubscription(Guid.NewGuid(), tenant.Id, Guid.NewGuid(), DateTime.UtcNow, null), autoSave: true);
        }

        await seed.SeedAsync(new DataSeedContext(tenant.Id)); // tenant-side: nothing happens
        Assert.Equal(TenantDeploymentMode.Isolated, (await profiles.GetAsync(profile.Id)).Mode);
        await seed.SeedAsync(new DataSeedContext());
        profile = await profiles.GetAsync(profile.Id);
        Assert.Equal((TenantDeploymentMode.Dedicated, TenantEntryType.OwnDomain, true), (profile.Mode, profile.Entry, profile.IsSubscribed));

        // The concurrency stamp is unchanged after another seed, which shows the profile is
        // written only when a value actually changed.
        var stamp = profile.ConcurrencyStamp;
        await seed.SeedAsync(new DataSeedContext());
        Assert.Equal(stamp, (await profiles.GetAsync(profile.Id)).ConcurrencyStamp);
    }
}

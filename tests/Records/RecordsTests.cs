/*
 * File descriptors and content hashes, portal login sessions and field security rules.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using RenraTia.AppFileDescriptors;
using RenraTia.Security;
using RenraTia.Sessions;
using RenraTia.Storage;
using Xunit;

namespace RenraTia.Tests.Records;

/// <summary>
/// Shares the one started application from RenraTiaFixture with the other classes in the same xUnit
/// collection, so data written here stays beside theirs; each test keeps apart by using fresh
/// tenant ids.
/// </summary>
[Collection(AppCollection.Name)]
public class RecordsTests
{
    private readonly RenraTiaFixture _fixture;

    public RecordsTests(RenraTiaFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task File_descriptors_reuse_a_blob_by_hash_size_and_provider_within_the_tenant()
    {
        var content = Encoding.UTF8.GetBytes("abc");
        var hash = FileContentHash.Compute(content);
        // The digest is pinned as lowercase hex, and the stream overload must give the same string
        // as the byte-array one.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", hash);
        Assert.Equal(hash, await FileContentHash.ComputeAsync(new MemoryStream(content)));

        var files = _fixture.Get<IFileDescriptorManager>();
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            var first = await files.CreateAsync(Guid.NewGuid(), "a.txt", "text/plain", "blob-a", 3, hash, "Database");
            // Reuse needs hash, size and storage provider all to match: size 4 or provider
            // FileSystem finds nothing, and a whitespace hash returns null instead of matching.
            Assert.Equal("blob-a", await files.FindReusableBlobNameAsync(hash, 3, "Database"));
            Assert.Null(await files.FindReusableBlobNameAsync(hash, 4, "Database"));
            Assert.Null(await files.FindReusableBlobNameAsync(hash, 3, "FileSystem"));
            Assert.Null(await files.FindReusableBlobNameAsync(" ", 3, "Database"));

            // The descriptor id passed in is left out of the check, so while only the first
            // descriptor points at blob-a the blob counts as unreferenced; the second descriptor
            // makes it referenced.
            Assert.False(await files.IsBlobReferencedAsync("blob-a", first.Id));
            await files.CreateAsync(Guid.NewGuid(), "b.txt", "text/plain", "blob-a", 3, hash, "Database");
            Assert.True(await files.IsBlobReferencedAsync("blob-a", first.Id));
            await Assert.ThrowsAnyAsync<ArgumentException>(() => files.CreateAsync(Guid.NewGuid(), " ", "text/plain", "blob-c", 3, hash, "Database"));
        }

        // Blob lookup is scoped to the tenant: the same hash, size and provider in a new tenant
        // finds nothing.
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            Assert.Null(await files.FindReusableBlobNameAsync(hash, 3, "Database"));
        }
    }

    [Fact]
    public void Login_sessions_normalise_the_portal_track_activity_and_close_once()
    {
        var login = new DateTime(2025, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        // An unrecognised portal falls back to Admin; a padded lowercase one is trimmed and
        // capitalised, and a null result becomes Success.
        Assert.Equal("Admin", new PortalLoginSession(Guid.NewGuid(), "unknown", "Success", login).Portal);
        var session = new PortalLoginSession(Guid.NewGuid(), " student ", null!, login);
        Assert.Equal(("Student", "Success"), (session.Portal, session.Result));

        // Activity stamped before login still returns true but is clamped to the login time; once
        // activity has reached +10 minutes, an earlier +9 minutes is refused.
        Assert.True(session.RecordActivity(login.AddMinutes(-5)));
        Assert.Equal(login, session.LastActivityTime);
        Assert.True(session.RecordActivity(login.AddMinutes(10)));
        Assert.False(session.RecordActivity(login.AddMinutes(9)));

        // 90.6 seconds rounds to 91 instead of being cut to 90, and the second Close is ignored,
        // so the first reason stays; after closing, activity is refused.
        session.Close(login.AddSeconds(90.6), "Timeout");
        session.Close(login.AddHours(1));
        Assert.Equal((91, "Timeout"), (session.DurationSeconds, session.CloseReason));
        Assert.False(session.RecordActivity(login.AddMinutes(20)));
    }

    [Fact]
    public void Field_security_rules_trim_and_check_their_names()
    {
        // Entity, field and role names are trimmed but keep their case, and a whitespace remark is
        // stored as null; Set refuses a 65-character entity name.
        var rule = new FieldSecurityRule(Guid.NewGuid(), " Student ", " Phone ", " teacher ", true, false, remark: " ");
        Assert.Equal(("Student", "Phone", "teacher", (string?)null), (rule.EntityName, rule.FieldName, rule.RoleName, rule.Remark));
        Assert.ThrowsAny<ArgumentException>(() => rule.Set(new string('e', 65), "Phone", "teacher", true, true, true, null));
    }
}

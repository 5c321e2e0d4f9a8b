/*
 * The demo data seed as the start runs it for the "demo" tenant, after the static roles and the
 * default unit tree, and the gates that keep it out of other tenants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RenraTia.Data;
using RenraTia.Education;
using RenraTia.Host;
using RenraTia.Identity;
using RenraTia.Platform;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;
using Xunit;

namespace RenraTia.Tests.Data;

/// <summary>
/// The tests share the collection fixture, whose start-up has already run the data seed. The first
/// two tests read that seeded state and do not seed from scratch.
/// </summary>
[Collection(AppCollection.Name)]
public class DemoDataSeedTests
{
    private readonly RenraTiaFixture _fixture;

    public DemoDataSeedTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Start_seeds_the_demo_tenant_after_its_roles_and_unit_tree()
    {
        // The contributors list is ordered. The test pins the demo contributor to the last place,
        // but only checks that the role and unit-tree contributors are present somewhere in the
        // list.
        var contributors = _fixture.Get<IOptions<AbpDataSeedOptions>>().Value.Contributors;
        Assert.Equal(typeof(DemoDataSeedContributor), contributors.Last());
        Assert.Contains(typeof(RenraTiaRoleDataSeedContributor), contributors);
        Assert.Contains(typeof(OrganizationUnitDataSeedContributor), contributors);
        // This query runs with no tenant set, so it expects start-up seeding to have put no user
        // on the host side.
        Assert.Empty(await _fixture.Get<IIdentityUserRepository>().GetListAsync()); // host: none

        // The null-forgiving tenant below makes the test fail with a null reference if start-up
        // did not create this tenant.
        var tenant = await _fixture.Get<ITenantRepository>().FindByNameAsync("DEMO");
        // Inside this block every repository query sees only the demo tenant's rows. Disposing the
        // handle returns to the tenant that was current before.
        using (_fixture.Tenant(tenant!.Id))
        {
            var units = await _fixture.Get<IRepository<OrganizationUnit, Guid>>().GetListAsync();
            // Single throws if the seed created the campus twice, so this also guards against
            // duplicate units. The next line checks that the campus hangs under the root unit.
            var campus = units.Single(x => x.DisplayName == "演示校区");
            Assert.Equal("总部", units.Single(x => x.Id == campus.ParentId).DisplayName);
            Assert.Contains(units, x => x.DisplayName == "演示教学组" && x.ParentId == campus.Id);

            var userManager = _fixture.Get<IdentityUserManager>();
            var users = new Dictionary<string, IdentityUser>();
            // Each demo account must have a confirmed email, sit in the campus unit and hold its
            // role. The users are kept by name so the rows below can be checked against their ids.
            foreach (var (userName, role) in new[] { ("demo.teacher", "instructor"), ("demo.student", "student"), ("demo.campus", "campus-admin") })
            {
                var user = await userManager.FindByNameAsync(userName);
                Assert.True(user!.EmailConfirmed && user.IsInOrganizationUnit(campus.Id));
                Assert.True(await userManager.IsInRoleAsync(user, role));
                users[userName] = user;
            }

            // Assert.Single fails on zero rows and on more than one, so every entity below is
            // checked for exactly one copy in the tenant.
            var instructor = Assert.Single(await _fixture.Get<IRepository<Instructor, Guid>>().GetListAsync());
            Assert.Equal((users["demo.teacher"].Id, InstructorTitle.Senior), (instructor.UserId!.Value, instructor.Title));
            var student = Assert.Single(await _fixture.Get<IRepository<Student, Guid>>().GetListAsync());
            Assert.StartsWith("STU", student.StudentNo);
            Assert.Equal((users["demo.student"].Id, Gender.Female, campus.Id), (student.UserId!.Value, student.Gender, student.DepartmentId!.Value));
            var guardian = Assert.Single(await _fixture.Get<IRepository<Guardian, Guid>>().GetListAsync());
            Assert.Equal((student.Id, users["demo.student"].Id), (guardian.StudentId, guardian.UserId!.Value));
            var course = Assert.Single(await _fixture.Get<IRepository<Course, Guid>>().GetListAsync());
            Assert.Equal((CourseBillingType.ByHour, 24), (course.BillingType, course.TotalSessions!.Value));
            var demoClass = Assert.Single(await _fixture.Get<IRepository<CourseClass, Guid>>().GetListAsync());
            Assert.Equal((course.Id, ClassStatus.Opening), (demoClass.CourseId, demoClass.Status));
            // The demo class must get exactly 10 lessons.
            Assert.Equal(10, await _fixture.Get<IRepository<Lesson, Guid>>().CountAsync(x => x.ClassId == demoClass.Id));
            var enrollment = Assert.Single(await _fixture.Get<IRepository<ClassEnrollment, Guid>>().GetListAsync());
            Assert.Equal((student.Id, demoClass.Id, CourseBillingType.ByHour), (enrollment.StudentId, enrollment.ClassId, enrollment.BillingType));
            Assert.Equal((24, 24), (enrollment.PurchasedSessions, enrollment.RemainingSessions));
        }
    }

    [Fact]
    public async Task A_second_run_in_the_demo_tenant_adds_nothing()
    {
        var tenant = await _fixture.Get<ITenantRepository>().FindByNameAsync("DEMO");
        // Counting rows before and after one more full seeding run checks that seeding is
        // idempotent: any contributor that inserts again changes the total.
        var before = RenraTiaHost.CountRows(_fixture.Services);

        // IDataSeeder runs every registered contributor for the tenant, not only the demo one.
        await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenant!.Id));

        Assert.Equal(before, RenraTiaHost.CountRows(_fixture.Services));
    }

    [Fact]
    public async Task Demo_data_goes_only_into_a_listed_tenant_in_any_letter_case_and_only_when_enabled()
    {
        // The random eight-character suffix keeps this tenant's name apart from tenants made
        // earlier in the shared fixture. Its mixed case lets the calls below test case-insensitive
        // matching.
        var name = "Demo" + Guid.NewGuid().ToString("N")[..8];
        var tenants = _fixture.Get<ITenantRepository>();
        // autoSave makes the tenant row exist before the seeder looks it up.
        var tenant = await tenants.InsertAsync(await _fixture.Get<TenantManager>().CreateAsync(name), autoSave: true);
        // At start-up the tenant is not in the configured list, so the full seeder must add no
        // users here.
        await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext(tenant.Id)); // not listed

        using (_fixture.Tenant(tenant.Id))
        {
            var users = _fixture.Get<IIdentityUserRepository>();
            Assert.Empty(await users.GetListAsync());

            // The tenant is listed, in upper case, but the feature is switched off, so still no
            // user may appear.
            await SeedDemoAsync(tenant.Id, enabled: "false", listed: name.ToUpperInvariant());
            Assert.Empty(await users.GetListAsync());

            // Now the feature is on and the tenant is listed in lower case, while its real name is
            // mixed case. The three users are the demo accounts.
            await SeedDemoAsync(tenant.Id, enabled: "true", listed: name.ToLowerInvariant());
            Assert.Equal(3, (await users.GetListAsync()).Count);
        }
    }

    private async Task SeedDemoAsync(Guid tenantId, string enabled, string listed)
    {
        // Only these two keys are set on top of the application's settings read from the test's
        // base directory. A list entry uses the ":0" index form of configuration arrays.
        var configuration = RenraTiaHost.BuildConfiguration(AppContext.BaseDirectory, new Dictionary<string, string?>
        {
            ["DemoSeed:Enabled"] = enabled,
            ["DemoSeed:Tenants:0"] = listed
        });
        // A fresh scope and unit of work wrap this one run. No CompleteAsync is called, yet the
        // caller still counts the three users, so the writes do not depend on completing.
        using var scope = _fixture.Services.CreateScope();
        using var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWorkManager>().Begin();
        // ActivatorUtilities uses the passed configuration for the contributor's matching
        // constructor parameter and takes every other dependency from the scope.
        await ActivatorUtilities.CreateInstance<DemoDataSeedContributor>(scope.ServiceProvider, configuration)
            .SeedAsync(new DataSeedContext(tenantId));
    }
}

/*
 * Platform jobs through the application: the platform seed, cron and its description, data scope,
 * positions, metric alerts, maintenance mode, AI settings and prompt, OpenAPI credentials, and the
 * rules of report subscriptions, saved views, import sessions and log entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using RenraTia.Localization;
using RenraTia.Platform;
using RenraTia.Platform.Ai;
using RenraTia.Platform.Importing;
using RenraTia.Platform.Logging;
using RenraTia.Platform.Maintenance;
using RenraTia.Platform.Messaging;
using RenraTia.Platform.Monitoring;
using RenraTia.Platform.OpenApi;
using RenraTia.Platform.Reporting;
using RenraTia.Platform.Saas;
using RenraTia.Platform.SavedViews;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.Localization;
using Volo.Abp.SettingManagement;
using Volo.Abp.Users;
using Xunit;

namespace RenraTia.Tests.Platform;

/// <summary>
/// Shares the application collection, so the host data seeded at start-up is already in place when
/// these tests run.
/// </summary>
[Collection(AppCollection.Name)]
public class PlatformTests
{
    private readonly RenraTiaFixture _fixture;

    public PlatformTests(RenraTiaFixture fixture)
    {
        _fixture = fixture;
    }

    // ---- platform seed ----

    private static readonly string[] SeedTemplateCodes =
    {
        "Account.Welcome", "Account.VerifyCode", "System.Alert", "Monitor.MetricAlert", "Notice.Broadcast",
        "Education.BalanceAlert", "Education.LessonReview", "Subscription.Expiring", "Subscription.Expired",
        "Subscription.MonthlyBill", "Invoice.Issued", "Invoice.Rejected", "Export.Completed", "Review.Submitted",
        "Review.Approved", "Review.Rejected", "Enrollment.PaymentSucceeded", "Enrollment.RefundSucceeded"
    };

    /// <summary>
    /// Counts host rows in a fixed order: positions, seeded template codes, configured languages,
    /// jobs, the welcome notice, alert rules and editions. Templates, languages and the notice are
    /// narrowed to seeded values, so extra rows from other tests do not change them.
    /// </summary>
    private async Task<long[]> CountHostRowsAsync() => new long[]
    {
        await _fixture.Get<IRepository<Position, Guid>>().GetCountAsync(),
        await _fixture.Get<IRepository<MessageTemplate, Guid>>().CountAsync(x => SeedTemplateCodes.Contains(x.Code)),
        await _fixture.Get<IRepository<AppLanguage, Guid>>().CountAsync(x => Cultures.Contains(x.CultureName)),
        await _fixture.Get<IRepository<ScheduledJob, Guid>>().GetCountAsync(),
        await _fixture.Get<IRepository<SysNotice, Guid>>().CountAsync(x => x.Title == "欢迎使用 RenraTia"),
        await _fixture.Get<IRepository<MetricAlertRule, Guid>>().GetCountAsync(),
        await _fixture.Get<IRepository<TenantEdition, Guid>>().GetCountAsync()
    };

    /// <summary>
    /// Reads the culture names configured for localization, so the expected language count follows
    /// configuration.
    /// </summary>
    private List<string> Cultures =>
        _fixture.Get<IOptions<AbpLocalizationOptions>>().Value.Languages.Select(x => x.CultureName).ToList();

    [Fact]
    public async Task Platform_seed_fills_the_host_once()
    {
        var before = await CountHostRowsAsync();
        // After start-up the counts are 4 positions, 18 templates, one language per configured
        // culture, 15 jobs, 1 notice, 1 alert rule and 3 editions.
        Assert.Equal(new long[] { 4, 18, Cultures.Count, 15, 1, 1, 3 }, before);

        var jobs = await _fixture.Get<IRepository<ScheduledJob, Guid>>().GetListAsync();
        // Every seeded job already has a next run time. The outbox scan's falls within one minute
        // of its creation, and the monthly bill's falls at 09:00.
        Assert.All(jobs, job => Assert.NotNull(job.NextRunTime));
        var outbox = jobs.Single(x => x.JobKey == "message-outbox-scan");
        Assert.InRange(outbox.NextRunTime!.Value - outbox.CreationTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        Assert.Equal(new TimeSpan(9, 0, 0), jobs.Single(x => x.JobKey == "subscription-monthly-bill").NextRunTime!.Value.TimeOfDay);

        var templates = await _fixture.Get<IRepository<MessageTemplate, Guid>>().GetListAsync();
        // The seed sets secondary channels per template, and it gives the system alert a different
        // main channel.
        Assert.Equal("Email,WeCom", templates.Single(x => x.Code == "Monitor.MetricAlert").SecondaryChannels);
        Assert.Equal("InApp", templates.Single(x => x.Code == "Education.LessonReview").SecondaryChannels);
        Assert.Equal(MessageChannel.WeCom, templates.Single(x => x.Code == "System.Alert").Channel);
        Assert.Single(await _fixture.Get<IRepository<SysNotice, Guid>>().GetListAsync(x => x.Title == "欢迎使用 RenraTia" && x.IsPublished && x.IsTop));
        Assert.Equal(MetricAlertKind.CpuPercent, (await _fixture.Get<IRepository<MetricAlertRule, Guid>>().GetListAsync()).Single().MetricKind);
        // Editions ordered by Sort come out as free, pro and enterprise, with sorts 1, 2 and 3.
        var editions = (await _fixture.Get<IRepository<TenantEdition, Guid>>().GetListAsync()).OrderBy(x => x.Sort).ToList();
        Assert.Equal(new[] { "free", "pro", "enterprise" }, editions.Select(x => x.Code));
        Assert.Equal(new[] { 1, 2, 3 }, editions.Select(x => x.Sort));

        // Running the whole seeder again leaves every count as it was, so seeding adds no
        // duplicates.
        await _fixture.Get<IDataSeeder>().SeedAsync(new DataSeedContext());
        Assert.Equal(before, await CountHostRowsAsync());
    }

    [Fact]
    public async Task Platform_seed_gives_a_tenant_positions_and_templates_and_backfills_blank_channels()
    {
        var tenantId = Guid.NewGuid();
        var jobs = await _fixture.Get<IRepository<ScheduledJob, Guid>>().GetCountAsync();
        using (_fixture.Tenant(tenantId))
        {
            var templates = _fixture.Get<IRepository<MessageTemplate, Guid>>();
            // Two templates exist before seeding: one with no secondary channels and one with
            // Email.
            await templates.InsertAsync(new MessageTemplate(Guid.NewGuid(), "Monitor.MetricAlert", "告警", MessageChannel.InApp, "x"), autoSave: true);
            await templates.InsertAsync(new MessageTemplate(Guid.NewGuid(), "Education.BalanceAlert", "余额", MessageChannel.Sms, "x", secondaryChannels: "Email"), autoSave: true);

            // Seeding the tenant twice leaves 4 positions and each of the 18 template codes
            // exactly once, and it keeps the two rows already present.
            await _fixture.Get<PlatformDataSeedContributor>().SeedAsync(new DataSeedContext(tenantId));
            await _fixture.Get<PlatformDataSeedContributor>().SeedAsync(new DataSeedContext(tenantId));

            Assert.Equal(4L, await _fixture.Get<IRepository<Position, Guid>>().GetCountAsync());
            var list = await templates.GetListAsync();
            Assert.Equal(SeedTemplateCodes.OrderBy(x => x), list.Select(x => x.Code).OrderBy(x => x));
            // The blank secondary channels are backfilled to the seeded value, while the non-blank
            // Email is kept.
            Assert.Equal("Email,WeCom", list.Single(x => x.Code == "Monitor.MetricAlert").SecondaryChannels);
            Assert.Equal("Email", list.Single(x => x.Code == "Education.BalanceAlert").SecondaryChannels);
        }

        // The job count outside the tenant is unchanged, so tenant seeding adds no scheduled jobs.
        Assert.Equal(jobs, await _fixture.Get<IRepository<ScheduledJob, Guid>>().GetCountAsync());
    }

    // ---- cron ----

    [Theory]
    [InlineData("0 3 * * *", "2024-05-10 14:00:00", "2024-05-11 03:00")]
    [InlineData("*/10 * * * *", "2024-05-10 10:07:30", "2024-05-10 10:10")]
    [InlineData("5/20 * * * *", "2024-05-10 10:06:00", "2024-05-10 10:25")]
    [InlineData("0 9 1 * *", "2024-05-10 14:00:00", "2024-06-01 09:00")]
    [InlineData("30 8 * * 7", "2024-05-10 14:00:00", "2024-05-12 08:30")]   // 7 = Sunday
    [InlineData("0 0 13 * 5", "2024-05-10 14:00:00", "2024-05-13 00:00")]   // either day field: the 13th (a Monday) comes before the next Friday
    [InlineData("0 0 30 2 *", "2024-05-10 14:00:00", null)]
    public void Cron_next_occurrence(string cron, string after, string? expected)
    {
        // The parse must succeed. The error text is passed as the assertion message, so a failed
        // parse shows why.
        Assert.True(CronSchedule.TryParse(cron, out var schedule, out var error), error);
        // The start time is marked UTC, and the next occurrence comes back UTC. For "5/20" from
        // 10:06, the minutes are 5, 25 and 45, so the next is 10:25. Day 30 of February never
        // exists, so that schedule gives null.
        var next = schedule.GetNextOccurrence(DateTime.SpecifyKind(DateTime.Parse(after), DateTimeKind.Utc));
        Assert.Equal(expected, next?.ToString("yyyy-MM-dd HH:mm"));
        if (next != null)
        {
            Assert.Equal(DateTimeKind.Utc, next.Value.Kind);
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("* * * *")]
    [InlineData("60 * * * *")]
    [InlineData("0 22-3 * * *")]
    [InlineData("*/0 * * * *")]
    [InlineData("a * * * *")]
    [InlineData("1,,2 * * * *")]
    public void Cron_rejects_invalid_expressions(string cron)
    {
        // Each rejected row fails for a different reason: empty text, four fields, minute 60, a
        // range from 22 down to 3, a step of 0, a letter, or an empty list entry. Each gives no
        // schedule and a non-blank error.
        Assert.False(CronSchedule.TryParse(cron, out var schedule, out var error));
        Assert.Null(schedule);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Theory]
    [InlineData("* * * * *", CronDescriptionKind.EveryMinute, "00:00")]
    [InlineData("*/15 * * * *", CronDescriptionKind.EveryNMinutes, "00:00")]
    [InlineData("5 8 * * *", CronDescriptionKind.DailyAt, "08:05")]
    [InlineData("30 8 * * 7", CronDescriptionKind.WeeklyAt, "08:30")]
    [InlineData("0 9 15 * *", CronDescriptionKind.MonthlyOnDay, "09:00")]
    [InlineData("0 9 15 6 *", CronDescriptionKind.Custom, "00:00")]
    [InlineData("0 9 1-5 * *", CronDescriptionKind.Custom, "00:00")]
    public void Cron_description(string cron, CronDescriptionKind kind, string time)
    {
        // Only simple shapes get a named kind with a time text. A fixed month or a day range falls
        // to Custom, kinds without one fixed time report 00:00, and day 7 is read as Sunday.
        var description = CronDescription.Describe(cron);
        Assert.Equal(kind, description.Kind);
        Assert.Equal(time, description.TimeText);
        if (kind == CronDescriptionKind.WeeklyAt)
        {
            Assert.Equal(DayOfWeek.Sunday, description.Weekday);
        }
    }

    // ---- data scope filter ----

    private sealed record Row(string Name, Guid? DepartmentId, Guid? CreatorId);

    [Fact]
    public void Data_scope_filters_by_department_or_creator()
    {
        // One user and two departments. The rows cover each department, a row the user created in
        // department B, and a row with neither value.
        Guid me = Guid.NewGuid(), deptA = Guid.NewGuid(), deptB = Guid.NewGuid();
        var rows = new[]
        {
            new Row("a", deptA, Guid.NewGuid()),
            new Row("b", deptB, Guid.NewGuid()),
            new Row("mine", deptB, me),
            new Row("none", null, null)
        }.AsQueryable();

        // Applies the filter with the department and creator selectors, then joins the surviving
        // names in their original order.
        string Names(DataScopeInfo info) => string.Join(",",
            rows.ApplyDataScope(info, x => x.DepartmentId, x => x.CreatorId).Select(x => x.Name));

        // All keeps every row, including the one with no department or creator.
        Assert.Equal("a,b,mine,none", Names(new DataScopeInfo { UserId = me, Scope = DataScopeType.All }));
        // Department keeps rows in the listed departments plus the user's own row, which lies in
        // department B.
        Assert.Equal("a,mine", Names(new DataScopeInfo { UserId = me, Scope = DataScopeType.Department, DepartmentIds = new[] { deptA } }));
        // Custom with no departments listed leaves only the user's own row.
        Assert.Equal("mine", Names(new DataScopeInfo { UserId = me, Scope = DataScopeType.Custom }));
        // Self ignores the department list and keeps only rows the user created.
        Assert.Equal("mine", Names(new DataScopeInfo { UserId = me, Scope = DataScopeType.Self, DepartmentIds = new[] { deptA } }));
    }

    [Fact]
    public async Task Data_scope_resolves_from_the_users_row_and_units()
    {
        var tenantId = Guid.NewGuid();
        // The tenant scope lasts for the whole method, so the units, the user and the scope rows
        // all belong to that tenant.
        using var tenant = _fixture.Tenant(tenantId);
        var units = _fixture.Get<IRepository<OrganizationUnit, Guid>>();
        var unitManager = _fixture.Get<OrganizationUnitManager>();
        async Task<OrganizationUnit> Unit(string name, Guid? parentId)
        {
            var unit = new OrganizationUnit(Guid.NewGuid(), name, parentId, tenantId);
            await unitManager.CreateAsync(unit);
            return await units.InsertAsync(unit, autoSave: true);
        }

        // Builds root, teaching under root and group under teaching, plus an unrelated unit. The
        // user joins only teaching.
        var root = await Unit("总部", null);
        var teaching = await Unit("教学部", root.Id);
        var group = await Unit("一组", teaching.Id);
        var other = await Unit("分校", null);
        var user = await _fixture.Get<IIdentityUserRepository>().InsertAsync(new IdentityUser(Guid.NewGuid(), "scope.user", "scope@x.com", tenantId), autoSave: true);
        await _fixture.Get<IdentityUserManager>().AddToOrganizationUnitAsync(user.Id, teaching.Id);

        var resolver = _fixture.Get<IDataScopeResolver>();
        var scopes = _fixture.Get<IRepository<UserDataScope, Guid>>();
        var currentUser = (CurrentUser)_fixture.Get<ICurrentUser>();
        // With no current user, resolution gives Self with a null user id.
        var anonymous = await resolver.ResolveAsync();
        Assert.Equal((DataScopeType.Self, (Guid?)null), (anonymous.Scope, anonymous.UserId));

        using (currentUser.Change(user.Id, user.UserName, tenantId))
        {
            // A signed-in user without a UserDataScope row resolves to All.
            Assert.True((await resolver.ResolveAsync()).IsAll);

            // A Department row with no chosen department takes the user's own unit and its
            // descendants: teaching and group.
            var row = await scopes.InsertAsync(new UserDataScope(Guid.NewGuid(), user.Id, DataScopeType.Department), autoSave: true);
            Assert.Equal(new[] { teaching.Id, group.Id }.OrderBy(x => x), (await resolver.ResolveAsync()).DepartmentIds.OrderBy(x => x));

            // Pointing the row at root widens it to root and every unit under it, but not to the
            // unrelated unit.
            row.DepartmentId = root.Id;
            await scopes.UpdateAsync(row, autoSave: true);
            var department = await resolver.ResolveAsync();
            Assert.Equal(new[] { root.Id, teaching.Id, group.Id }.OrderBy(x => x), department.DepartmentIds.OrderBy(x => x));
            Assert.DoesNotContain(other.Id, department.DepartmentIds);

            // Custom keeps the chosen department alone, without its descendants, and carries the
            // user id.
            row.Scope = DataScopeType.Custom;
            await scopes.UpdateAsync(row, autoSave: true);
            var custom = await resolver.ResolveAsync();
            Assert.Equal((DataScopeType.Custom, user.Id), (custom.Scope, custom.UserId!.Value));
            Assert.Equal(new[] { root.Id }, custom.DepartmentIds);
        }
    }

    // ---- notices ----

    [Fact]
    public void Notice_targets_publish_and_revoke()
    {
        var userId = Guid.NewGuid();
        // A User target keeps the given user id.
        var notice = new SysNotice(Guid.NewGuid(), "停课通知", "明天停课", NoticeType.Notice, false, userId, NoticeTargetType.User);
        Assert.Equal((NoticeTargetType.User, (Guid?)userId), (notice.TargetType, notice.TargetUserId));

        // Switching to Role drops the user id and trims the key.
        notice.Update("停课通知", "明天停课", NoticeType.System, true, userId, NoticeTargetType.Role, " teacher ");
        Assert.Equal((NoticeTargetType.Role, (Guid?)null, "teacher"), (notice.TargetType, notice.TargetUserId, notice.TargetKey));
        // An undefined target type falls back to All and clears both the user id and the key.
        notice.Update("停课通知", "明天停课", NoticeType.System, true, userId, (NoticeTargetType)99, "x");
        Assert.Equal((NoticeTargetType.All, (Guid?)null, (string?)null), (notice.TargetType, notice.TargetUserId, notice.TargetKey));
        // A User target without a user id is refused, and so is an organization unit target with a
        // blank key.
        Assert.ThrowsAny<ArgumentException>(() => notice.Update("t", "c", NoticeType.Notice, false, null, NoticeTargetType.User));
        Assert.ThrowsAny<ArgumentException>(() => notice.Update("t", "c", NoticeType.Notice, false, null, NoticeTargetType.OrganizationUnit, " "));

        var now = DateTime.UtcNow;
        // Publish sets the flag and the time, and Revoke clears both.
        notice.Publish(now);
        Assert.Equal((true, (DateTime?)now), (notice.IsPublished, notice.PublishTime));
        notice.Revoke();
        Assert.Equal((false, (DateTime?)null), (notice.IsPublished, notice.PublishTime));
    }

    // ---- positions ----

    [Fact]
    public async Task Position_is_kept_per_tenant_and_checks_its_lengths()
    {
        var repository = _fixture.Get<IRepository<Position, Guid>>();
        var tenantId = Guid.NewGuid();
        var code = "P" + Guid.NewGuid().ToString("N");
        using (_fixture.Tenant(tenantId))
        {
            // Created under the tenant, the position takes its tenant id from the context.
            var position = await repository.InsertAsync(new Position(Guid.NewGuid(), code, "教务"), autoSave: true);
            Assert.Equal(tenantId, position.TenantId);
            Assert.True(await repository.AnyAsync(x => x.Code == code));
            // Update refuses a second argument of 129 characters.
            Assert.Throws<ArgumentException>(() => position.Update(code, new string('x', 129), null, 0, null, true));
        }

        // Outside the tenant the position is not visible, and the constructor refuses a code of 65
        // characters.
        Assert.False(await repository.AnyAsync(x => x.Code == code));
        Assert.Throws<ArgumentException>(() => new Position(Guid.NewGuid(), new string('x', 65), "n"));
    }

    // ---- metric alerts ----

    [Fact]
    public void Metric_alert_debounces_alerts_once_and_cools_down()
    {
        // The rule alerts at 85 after 3 violating samples in a row, then stays quiet for 60
        // minutes after each alert.
        var rule = new MetricAlertRule(Guid.NewGuid(), "cpu", MetricAlertKind.Cpu, 85, consecutivePoints: 3, cooldownMinutes: 60);
        var t = new DateTime(2024, 5, 10, 10, 0, 0, DateTimeKind.Utc);
        var decisions = new List<MetricAlertDecision>();
        // Records the decision for one sample taken the given number of minutes after 10:00.
        void Sample(bool violation, int minute) => decisions.Add(rule.Evaluate(violation, t.AddMinutes(minute)));

        Sample(true, 0); Sample(true, 1); Sample(false, 2);              // streak broken
        Sample(true, 3); Sample(true, 4); Sample(true, 5);               // alert at 10:05
        Sample(true, 6);                                                 // still alerting: no repeat
        Sample(false, 7);                                                // recover
        Sample(true, 8); Sample(true, 9); Sample(true, 10);              // cooldown until 11:05
        Sample(true, 65);                                                // cooldown over: alert

        // The streak completes at 10:05 and alerts. The samples at 10:08 to 10:10 form a new
        // streak but lie inside the cooldown. At 11:05, exactly 60 minutes after that alert, the
        // cooldown counts as over, so its end is inclusive.
        Assert.Equal(new[]
        {
            MetricAlertDecision.None, MetricAlertDecision.None, MetricAlertDecision.None,
            MetricAlertDecision.None, MetricAlertDecision.None, MetricAlertDecision.Alert,
            MetricAlertDecision.None, MetricAlertDecision.Recover,
            MetricAlertDecision.None, MetricAlertDecision.None, MetricAlertDecision.None,
            MetricAlertDecision.Alert
        }, decisions);
        // The rule ends in the alerting state, with the last alert time at the 65-minute sample.
        Assert.True(rule.IsAlerting);
        Assert.Equal(t.AddMinutes(65), rule.LastAlertTime);
    }

    [Fact]
    public void Metric_value_reader_maps_the_seeded_cpu_kind()
    {
        // The sample has 91.5 for CPU, 512 for working set and no value for database connections.
        // The reader returns the matching field, null for a missing field and null for a missing
        // sample.
        var sample = new MetricSample(Guid.NewGuid(), DateTime.UtcNow, "app", "m1", 91.5, 512, 100, 20, dbConnections: null);
        Assert.Equal(91.5, MetricAlertValueReader.GetValue(sample, MetricAlertKind.Cpu));
        Assert.Equal(512, MetricAlertValueReader.GetValue(sample, MetricAlertKind.WorkingSetMb));
        Assert.Null(MetricAlertValueReader.GetValue(sample, MetricAlertKind.DbConnections));
        Assert.Null(MetricAlertValueReader.GetValue(null, MetricAlertKind.CpuPercent));
    }

    // ---- AI ----

    [Fact]
    public void Ai_options_resolve_from_explicit_values_then_preset()
    {
        // The provider is matched after trimming and ignoring case, which gives the preset base
        // URL. The model chain starts with the preset's default model, then the fallback list,
        // trimmed, with blanks and the repeated default dropped.
        var preset = new AiOptions { Provider = " DeepSeek ", FallbackModels = " deepseek-reasoner, ,deepseek-chat" };
        Assert.Equal("https://api.deepseek.com/v1", preset.GetEffectiveBaseUrl());
        Assert.Equal(new[] { "deepseek-chat", "deepseek-reasoner" }, preset.GetModelChain());
        Assert.True(preset.IsConfigured);

        // An explicit base URL and model win over the preset, and trailing slashes are cut from
        // the URL.
        var explicitValues = new AiOptions { Provider = "qwen", BaseUrl = "http://llm.local/v1//", Model = "m" };
        Assert.Equal("http://llm.local/v1", explicitValues.GetEffectiveBaseUrl());
        Assert.Equal("m", explicitValues.GetEffectiveModel());

        // A custom provider with no base URL or model counts as not configured, and an unknown
        // name has no preset.
        Assert.False(new AiOptions { Provider = "custom" }.IsConfigured);
        Assert.Null(AiProviders.Find("unknown"));
    }

    [Fact]
    public async Task Ai_settings_store_keeps_the_whole_saved_options()
    {
        var store = _fixture.Get<AiSettingsStore>();
        try
        {
            // Nothing is stored at first.
            Assert.Null(await store.FindStoredAsync());
            // The saved options are used whole: a null ApiKey stays null rather than being filled
            // from configuration, and the base URL comes from the saved provider's preset.
            await store.SaveAsync(new AiOptions { Provider = "qwen", ApiKey = null, FallbackModels = "qwen-max" });
            var effective = await store.GetEffectiveAsync();
            Assert.Equal(("qwen", (string?)null, "qwen-max"), (effective.Provider, effective.ApiKey, effective.FallbackModels));
            Assert.Equal("https://dashscope.aliyuncs.com/compatible-mode/v1", effective.GetEffectiveBaseUrl());

            // A stored value that is not valid JSON reads as nothing stored.
            await _fixture.Get<ISettingManager>().SetGlobalAsync(AiSettingNames.OptionsJson, "{not json");
            Assert.Null(await store.FindStoredAsync());
        }
        finally
        {
            // Saving null removes the stored options, after which the effective provider is the
            // configured one again.
            await store.SaveAsync(null);
        }

        Assert.Null(await store.FindStoredAsync());
        Assert.Equal(store.GetConfigurationOptions().Provider, (await store.GetEffectiveAsync()).Provider);
    }

    // ---- maintenance ----

    [Fact]
    public async Task Maintenance_mode_is_saved_and_read_back()
    {
        var store = _fixture.Get<MaintenanceSettingsStore>();
        // Maintenance starts disabled.
        Assert.False((await store.GetAsync()).Enabled);
        var state = new MaintenanceState { Enabled = true, Message = "升级中", ExpectedEnd = "22:00", AllowedIps = null };
        try
        {
            // SaveAsync stamps UpdatedBy and UpdatedAt onto the object passed in. A null
            // AllowedIps reads back as an empty string.
            await store.SaveAsync(state, "ops");
            Assert.Equal("ops", state.UpdatedBy);
            Assert.NotNull(state.UpdatedAt);
            var read = await store.GetAsync();
            Assert.Equal((true, "升级中", "22:00", ""), (read.Enabled, read.Message, read.ExpectedEnd, read.AllowedIps));

            // The enabled setting is read without regard to case, so TRUE counts as enabled.
            await _fixture.Get<ISettingManager>().SetGlobalAsync(MaintenanceSettingsStore.EnabledKey, "TRUE");
            Assert.True((await store.GetAsync()).Enabled);
        }
        finally
        {
            // Saving a default state turns maintenance off again for the other tests.
            await store.SaveAsync(new MaintenanceState(), "ops");
        }

        Assert.False((await store.GetAsync()).Enabled);
    }

    [Fact]
    public void Review_prompt_carries_notes_or_the_fallback_and_the_previous_review()
    {
        // The system prompt carries the 50~120 length range. The trimmed notes and the previous
        // review go into the user prompt.
        var (system, user) = ReviewPromptBuilder.Build(new ReviewDraftContext("小明", "一班", "数学", "L3", 4, " 专注 ", "上次很好"));
        Assert.Contains("50~120", system);
        Assert.Contains("专注", user);
        Assert.Contains("上次很好", user);

        // Blank notes bring in the fallback sentence, and a null previous review leaves out the
        // previous-review section.
        var (_, bare) = ReviewPromptBuilder.Build(new ReviewDraftContext("小明", "一班", "数学", "L3", 4, " ", null));
        Assert.Contains("老师未提供要点", bare);
        Assert.DoesNotContain("上次点评", bare);
    }

    // ---- OpenAPI ----

    [Fact]
    public void Api_secret_round_trip()
    {
        // Generate returns a key id, a secret and a hash. The caller's token is the key id, a dot
        // and the secret.
        var (keyId, secret, hash) = ApiClientSecret.Generate();
        Assert.Equal(8, keyId.Length);
        Assert.True(ApiClientSecret.TryParse(keyId + "." + secret, out var parsedKey, out var parsedSecret));
        // Verification checks the key id and secret together against the hash, so one extra
        // character fails.
        Assert.True(ApiClientSecret.Verify(parsedKey, parsedSecret, hash));
        Assert.False(ApiClientSecret.Verify(parsedKey, parsedSecret + "x", hash));
        // A token with an empty key id or an empty secret part does not parse.
        Assert.False(ApiClientSecret.TryParse(".abc", out _, out _));
        Assert.False(ApiClientSecret.TryParse("abc.", out _, out _));
    }

    [Theory]
    [InlineData(null, "8.8.8.8", true)]
    [InlineData("*", "8.8.8.8", true)]
    [InlineData("10.0.*, 192.168.1.5", "10.0.3.4", true)]
    [InlineData("10.0.*, 192.168.1.5", "::ffff:192.168.1.5", true)]
    [InlineData("10.0.*, 192.168.1.5", "192.168.1.6", false)]
    [InlineData("10.0.*", null, false)]
    public void Api_client_ip_allow_list(string? allowed, string? ip, bool expected)
    {
        // A null list or * allows any address. Entries are comma-separated with spaces allowed,
        // and a trailing * matches a prefix. An IPv4-mapped IPv6 address matches its IPv4 entry,
        // and a null caller address is refused once a list exists.
        var client = new ApiClient(Guid.NewGuid(), "c", "k1", ApiClientSecret.Hash("k1", "s"), Guid.NewGuid(), allowedIps: allowed);
        Assert.Equal(expected, client.IsIpAllowed(ip));
    }

    [Fact]
    public void Api_client_usability_expiry_and_touch()
    {
        var now = new DateTime(2024, 5, 10, 10, 0, 0, DateTimeKind.Utc);
        // The expiry is inclusive: the client is usable at exactly expireTime but not one second
        // later. A disabled client is not usable, and SetEnabled returns the client.
        var client = new ApiClient(Guid.NewGuid(), " c ", "k1", ApiClientSecret.Hash("k1", "s"), Guid.NewGuid(), expireTime: now);
        Assert.True(client.CanBeUsed(now));
        Assert.False(client.CanBeUsed(now.AddSeconds(1)));
        Assert.False(client.SetEnabled(false).CanBeUsed(now));
        // Each Touch adds one to CallCount.
        client.Touch(now);
        client.Touch(now);
        Assert.Equal(2, client.CallCount);

        // An empty bound user id is refused with its own business code.
        var error = Assert.Throws<BusinessException>(() => new ApiClient(Guid.NewGuid(), "c", "k1", "h", Guid.Empty));
        Assert.Equal("RenraTia:OpenApi:BoundUserRequired", error.Code);
        // A call log with status 302 counts as successful, and one with 400 does not.
        Assert.True(new ApiCallLog(Guid.NewGuid(), "k1", "c", "GET", "/x", 302, 5, null).Success);
        Assert.False(new ApiCallLog(Guid.NewGuid(), "k1", "c", "GET", "/x", 400, 5, null).Success);
    }

    // ---- reporting, saved views, imports, logs ----

    [Fact]
    public void Report_subscription_recipients_and_run()
    {
        // Recipients are split on full-width commas and semicolons and on spaces. A repeat that
        // differs only in case is dropped, and so are an address without a dot in its domain and
        // one without a local part.
        Assert.Equal(new[] { "a@x.com", "b@y.cn" },
            ReportSubscription.SplitRecipients("a@x.com， b@y.cn；A@X.com bad@nodot @x.com"));
        var subscription = new ReportSubscription(Guid.NewGuid(), "日报", "students", "0 8 * * *", Guid.NewGuid());
        // MarkRun counts the run and cuts a 600-character result to 512.
        subscription.MarkRun(DateTime.UtcNow, null, new string('r', 600));
        Assert.Equal(1, subscription.RunCount);
        Assert.Equal(512, subscription.LastResult!.Length);
    }

    [Fact]
    public void Saved_view_cleans_its_query_string()
    {
        // The name is trimmed. The query string loses its leading ?, its empty pairs and every
        // PageIndex pair whatever its case.
        var view = new SavedView(Guid.NewGuid(), Guid.NewGuid(), "students", " 我的视图 ", "?a=1&PageIndex=3&&b=2&pageindex=4");
        Assert.Equal("我的视图", view.Name);
        Assert.Equal("a=1&b=2", view.QueryString);
        // A query string of about 2000 characters is refused.
        Assert.Throws<ArgumentException>(() => view.SetQueryString("q=" + new string('x', 2000)));
    }

    /// <summary>
    /// A new session starts Pending, and Complete sets the status from the counts. All succeeded
    /// gives Completed; nothing at all or nothing succeeded gives Failed; a mix gives
    /// CompletedWithErrors.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 0, ImportSessionStatus.Completed)]
    [InlineData(0, 0, 0, ImportSessionStatus.Failed)]
    [InlineData(10, 7, 3, ImportSessionStatus.CompletedWithErrors)]
    [InlineData(3, 0, 3, ImportSessionStatus.Failed)]
    public void Import_session_status_follows_the_counts(int total, int success, int failed, ImportSessionStatus expected)
    {
        var session = new ImportSession(Guid.NewGuid(), null, "students", "a.xlsx");
        Assert.Equal(ImportSessionStatus.Pending, session.Status);
        session.Complete(total, success, failed, DateTime.UtcNow);
        Assert.Equal(expected, session.Status);
    }

    [Fact]
    public void Import_and_log_texts_are_cut_to_their_limits()
    {
        var session = new ImportSession(Guid.NewGuid(), null, "students", null);
        // MarkFailed sets Failed and cuts the message to 1000 characters.
        session.MarkFailed(new string('e', 1200), DateTime.UtcNow);
        Assert.Equal((ImportSessionStatus.Failed, 1000), (session.Status, session.ErrorMessage!.Length));

        // Row errors are cut to 1000 characters and summaries to 500.
        var row = new ImportSessionRow(Guid.NewGuid(), null, session.Id, 2, false, new string('e', 1200), new string('s', 600));
        Assert.Equal((1000, 500), (row.Error!.Length, row.Summary!.Length));

        // Log entries cut the message, trace id, logger and exception to 4000, 64, 256 and 8000
        // characters.
        var log = new AppLogEntry(Guid.NewGuid(), DateTime.UtcNow, "Error", new string('m', 5000),
            traceId: new string('t', 100), logger: new string('l', 300), exception: new string('x', 9000));
        Assert.Equal((4000, 64, 256, 8000), (log.Message.Length, log.TraceId!.Length, log.Logger!.Length, log.Exception!.Length));
    }
}

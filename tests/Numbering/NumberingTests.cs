/*
 * Numbering: business numbers per code, period and tenant, safe under concurrency; the
 * rule overrides and their validation; ids from the Yitter generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform.Numbering;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.SettingManagement;
using Volo.Abp.Timing;
using Xunit;

namespace RenraTia.Tests.Numbering;

/// <summary>
/// Shares the application collection. Numbering overrides are global settings, so the tests that
/// change them reset them in finally blocks.
/// </summary>
[Collection(AppCollection.Name)]
public class NumberingTests
{
    private readonly RenraTiaFixture _fixture;

    public NumberingTests(RenraTiaFixture fixture) => _fixture = fixture;

    /// <summary>
    /// Both services are resolved through the fixture on each use rather than held in fields.
    /// </summary>
    private INumberingService Numbering => _fixture.Get<INumberingService>();
    private NumberingRulesStore Rules => _fixture.Get<NumberingRulesStore>();

    [Fact]
    public async Task Numbers_follow_each_other_and_a_new_period_starts_again()
    {
        // A fresh tenant makes every counter start from nothing, so the first number is 1.
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            // The prefix is followed by the counter left-padded with zeros to the given length:
            // STU plus 1 padded to 4 is STU0001. The call without a period and the call with Never
            // share one counter.
            Assert.Equal("STU0001", await Numbering.NextAsync("Student", "STU", 4));
            Assert.Equal("STU0002", await Numbering.NextAsync("Student", "STU", 4, NumberingPeriod.Never));

            // Yesterday's counter stands at 41; today's period starts again at 1.
            var now = _fixture.Get<IClock>().Now;
            // The row's key is the code plus the day's yyyyMMdd text, so a row under yesterday's
            // key leaves today's counter untouched.
            await _fixture.Get<IRepository<NumberSequence, Guid>>().InsertAsync(
                new NumberSequence(Guid.NewGuid(), "SubscriptionOrder", now.AddDays(-1).ToString("yyyyMMdd"), initialValue: 41), true);
            Assert.Equal($"LN{now:yyyyMMdd}0001", await Numbering.NextAsync("SubscriptionOrder", "LN", 4, NumberingPeriod.Daily));
            // Month puts yyyyMM between the prefix and a five-digit counter.
            Assert.Equal($"ER{now:yyyyMM}00001", await Numbering.NextAsync("EnrollmentRefund", "ER", 5, NumberingPeriod.Month));
        }
    }

    [Fact]
    public async Task Tenants_count_separately_and_concurrent_calls_never_repeat()
    {
        using (_fixture.Tenant(Guid.NewGuid()))
        {
            // Fifty parallel calls on thread-pool threads must, once sorted, be exactly LSN0001 to
            // LSN0050, with no gaps and no repeats.
            var numbers = await Task.WhenAll(Enumerable.Range(0, 50).Select(_ => Task.Run(() => Numbering.NextAsync("Lesson", "LSN", 4))));
            Assert.Equal(Enumerable.Range(1, 50).Select(x => $"LSN{x:D4}"), numbers.OrderBy(x => x));
        }

        using (_fixture.Tenant(Guid.NewGuid()))
        {
            // Another tenant's Lesson counter starts again at 1.
            Assert.Equal("LSN0001", await Numbering.NextAsync("Lesson", "LSN", 4));
        }
    }

    [Fact]
    public async Task An_enabled_override_replaces_prefix_length_and_period_and_a_disabled_one_does_not()
    {
        try
        {
            // An enabled override for Course replaces the caller's CRS prefix, length 4 and
            // default period with KC, six digits and a monthly period key.
            await Rules.SaveAsync(new[] { new NumberingRule { BizCode = "Course", Prefix = "KC", SequenceLength = 6, Period = NumberingPeriod.Monthly } });
            using (_fixture.Tenant(Guid.NewGuid()))
            {
                Assert.Equal($"KC{_fixture.Get<IClock>().Now:yyyyMM}000001", await Numbering.NextAsync("Course", "CRS", 4));
            }

            // With IsEnabled false, the override is ignored and the caller's values are used
            // again.
            await Rules.SaveAsync(new[] { new NumberingRule { BizCode = "Course", Prefix = "KC", IsEnabled = false } });
            using (_fixture.Tenant(Guid.NewGuid()))
            {
                Assert.Equal("CRS0001", await Numbering.NextAsync("Course", "CRS", 4));
            }
        }
        finally
        {
            // Clearing the overrides keeps these global settings from leaking into other tests.
            await Rules.SaveAsync(Array.Empty<NumberingRule>());
        }
    }

    [Theory]
    [InlineData("NoSuchCode", "BX", 4, "RenraTia:NumberingRuleUnknownBizCode")]
    [InlineData("Course", "B-X", 4, "RenraTia:NumberingRuleInvalidPrefix")]
    [InlineData("Course", "  ", 4, "RenraTia:NumberingRuleInvalidPrefix")]
    [InlineData("Course", "BX", 0, "RenraTia:NumberingRuleInvalidLength")]
    [InlineData("Course", "BX", 30, "RenraTia:NumberingRuleInvalidLength")]
    public async Task Saving_an_invalid_rule_fails(string bizCode, string prefix, int length, string code)
    {
        // Each row breaks one rule, and each gives its own business error code. The rules broken
        // are an unknown code, a prefix with a hyphen, a blank prefix, length 0 and length 30.
        var ex = await Assert.ThrowsAsync<BusinessException>(() =>
            Rules.SaveAsync(new[] { new NumberingRule { BizCode = bizCode, Prefix = prefix, SequenceLength = length } }));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public async Task Saving_trims_upper_cases_and_keeps_the_first_rule_per_code_and_bad_json_reads_as_none()
    {
        try
        {
            // Of the three rules, the blank BizCode is dropped, and the second Course rule is
            // ignored because a Course rule came first. The kept prefix is trimmed and upper-cased
            // to KC.
            await Rules.SaveAsync(new[]
            {
                new NumberingRule { BizCode = "Course", Prefix = "  kc " },
                new NumberingRule { BizCode = " " , Prefix = "X" },
                new NumberingRule { BizCode = "Course", Prefix = "CC" }
            });
            var rule = Assert.Single(await Rules.GetOverridesAsync());
            Assert.Equal("KC", rule.Prefix);

            // The JSON setting is overwritten with text that does not parse. Reading it then gives
            // no overrides instead of an error.
            await _fixture.Get<ISettingManager>().SetGlobalAsync(NumberingSettingNames.RulesJson, "[{not json");
            Assert.Empty(await Rules.GetOverridesAsync());
        }
        finally
        {
            await Rules.SaveAsync(Array.Empty<NumberingRule>());
        }
    }

    [Fact]
    public async Task Ids_are_distinct_and_increasing()
    {
        var ids = new List<long>();
        for (var i = 0; i < 100; i++)
        {
            ids.Add(await Numbering.NextIdAsync());
        }

        // Sorting and removing duplicates must leave the list unchanged, so the ids came out
        // strictly increasing with none repeated.
        Assert.Equal(ids.OrderBy(x => x).Distinct(), ids);
    }
}

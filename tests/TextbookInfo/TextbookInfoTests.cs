/*
 * Textbook catalogue: the managers' create and update with validation and the
 * concurrency stamp (a refused update leaves the row as saved), and the repositories' filtered
 * lists, counts, navigation and delete-all.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.TextbookInfo;
using Volo.Abp.Data;
using Xunit;

namespace RenraTia.Tests.TextbookInfo;

/// <summary>
/// Drives the textbook catalogue through managers and repositories fetched from a fixture that
/// xUnit shares across the named collection, whose classes do not run in parallel. Rows from other
/// tests can therefore be present, so the tests add a fresh GUID token to names and filter on it,
/// or look rows up by their own ids. Each test builds its own rows and needs no particular order.
/// </summary>
[Collection(AppCollection.Name)]
public class TextbookInfoTests
{
    private readonly RenraTiaFixture _fixture;

    public TextbookInfoTests(RenraTiaFixture fixture) => _fixture = fixture;

    [Fact]
    public async Task Managers_validate_and_update_checks_the_concurrency_stamp()
    {
        var subjects = _fixture.Get<SubjectManager>();
        // The "N" format gives 32 hex digits with no hyphens, which keeps the title unique between
        // runs.
        var subject = await subjects.CreateAsync("数学" + Guid.NewGuid().ToString("N"));
        var house = await _fixture.Get<PublishingHouseManager>().CreateAsync("人教社", 1);

        // ThrowsAnyAsync also passes for derived exceptions such as ArgumentNullException or
        // ArgumentOutOfRangeException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => subjects.CreateAsync("数"));
        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            _fixture.Get<TextbookManager>().CreateAsync(subject.Id, house.Id, "教材", "", 1, true, stageId: 7));
        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            _fixture.Get<VolumeManager>().CreateAsync(1, null, "上册", "", 1, Guid.Empty, true, 0, 1, 1, new string('x', 501)));
        await Assert.ThrowsAnyAsync<ArgumentException>(() =>
            _fixture.Get<UnitManager>().CreateAsync(1, 1, 1, "单元", "", 1, Guid.Empty, true, 0, new string('x', 256)));

        var stamp = subject.ConcurrencyStamp;
        // The update needs the stamp as last read, and saving replaces it with a new one.
        var updated = await subjects.UpdateAsync(subject.Id, "代数", "desc", stamp);
        Assert.Equal("代数", updated.Title);
        Assert.NotEqual(stamp, updated.ConcurrencyStamp);
        // The old stamp no longer matches the row, so the update is refused.
        await Assert.ThrowsAsync<AbpDbConcurrencyException>(() => subjects.UpdateAsync(subject.Id, "几何", null, stamp));
    }

    [Fact]
    public async Task A_refused_stale_update_leaves_the_row_as_saved_and_its_read_stamp_still_updates()
    {
        var manager = _fixture.Get<PublishingHouseManager>();
        var house = await manager.CreateAsync("北师大社", 2);
        var stamp = house.ConcurrencyStamp;
        // This succeeds and replaces the stamp, which leaves the captured value stale.
        await manager.UpdateAsync(house.Id, "北师大出版社", 3, null, stamp);

        await Assert.ThrowsAsync<AbpDbConcurrencyException>(() => manager.UpdateAsync(house.Id, "冲突", 9, null, stamp));

        // Reading again shows the first update's values; the refused values ("冲突", 9) were not
        // written.
        var read = await _fixture.Get<IPublishingHouseRepository>().GetAsync(house.Id);
        Assert.Equal(("北师大出版社", 3), (read.Name, read.Sort));
        // A stamp read after the refusal is current, so this update goes through.
        Assert.Equal("再改", (await manager.UpdateAsync(house.Id, "再改", 4, null, read.ConcurrencyStamp)).Name);
    }

    [Fact]
    public async Task Repositories_filter_sort_page_join_and_delete()
    {
        var token = Guid.NewGuid().ToString("N");
        var subject = await _fixture.Get<SubjectManager>().CreateAsync("语文" + token);
        var house = await _fixture.Get<PublishingHouseManager>().CreateAsync("出版社" + token, 5, "desc");
        var textbook = await _fixture.Get<TextbookManager>().CreateAsync(subject.Id, house.Id, "教材" + token, "短", 1, true, 2, standardYear: 2024);
        var volumes = _fixture.Get<VolumeManager>();
        var upper = await volumes.CreateAsync(textbook.Id, subject.Id, "上册" + token, "", 1, Guid.Empty, true, 0, 3, 1);
        var lower = await volumes.CreateAsync(textbook.Id, null, "下册" + token, "", 2, Guid.Empty, false, 0, 3, 2);
        var units = _fixture.Get<UnitManager>();
        // The upper volume gets two units (sorts 1 and 2) and the lower volume gets one (sort 3).
        foreach (var (volume, sort) in new[] { (upper, 1), (upper, 2), (lower, 3) })
        {
            await units.CreateAsync(volume.Id, textbook.Id, subject.Id, $"第{sort}单元" + token, "", sort, Guid.Empty, true, 0, "title");
        }

        // Titles are the prefix plus the token, so matching on the token alone shows the filter
        // matches part of a title.
        Assert.Equal(1, await _fixture.Get<ISubjectRepository>().GetCountAsync(title: token));
        Assert.Equal(house.Id, Assert.Single(await _fixture.Get<IPublishingHouseRepository>().GetListAsync(filterText: token, sortMin: 5, sortMax: 5)).Id);
        // The house's sort is 5, which falls below a minimum of 6.
        Assert.Empty(await _fixture.Get<IPublishingHouseRepository>().GetListAsync(filterText: token, sortMin: 6));

        var textbookRow = Assert.Single(await _fixture.Get<ITextbookRepository>().GetListWithNavigationPropertiesAsync(
            filterText: token, stageIdMin: 2, stageIdMax: 2, standardYearMin: 2024, publishingHouseId: house.Id));
        Assert.Equal((subject.Id, house.Id), (textbookRow.Subject.Id, textbookRow.PublishingHouse.Id));

        var volumeRepository = _fixture.Get<IVolumeRepository>();
        // Both volumes belong to the textbook published by this house.
        Assert.Equal(2, await volumeRepository.GetPagedCountAsync(publishingHouseId: house.Id));
        // Sorting descending puts the lower volume (sort 2) first, and one result is taken.
        var page = await volumeRepository.GetPagedListWithNavigationPropertiesAsync(publishingHouseId: house.Id, sorting: "Volume.Sort desc", maxResultCount: 1);
        Assert.Equal(lower.Id, Assert.Single(page).Volume.Id);
        // The lower volume was created with a null subject id, so its Subject navigation is null.
        Assert.Null(page[0].Subject);
        // Only the upper volume was created with published set to true.
        Assert.Equal(upper.Id, Assert.Single(await volumeRepository.GetListAsync(filterText: token, published: true)).Id);
        Assert.Equal(1, await volumeRepository.GetCountAsync(textbookId: textbook.Id, termNoMin: 2));

        var unitRepository = _fixture.Get<IUnitRepository>();
        // The order is sorts 3, 2, 1; skipping one leaves the sort-2 unit.
        var second = await unitRepository.GetListAsync(filterText: token, sorting: "Sort desc", skipCount: 1, maxResultCount: 1);
        Assert.Equal("第2单元" + token, Assert.Single(second).Name);
        var unitRow = await unitRepository.GetWithNavigationPropertiesAsync(second[0].Id);
        Assert.Equal((upper.Id, textbook.Id, subject.Id), (unitRow.Volume.Id, unitRow.Textbook.Id, unitRow.Subject.Id));
        Assert.Equal(3, await unitRepository.GetPagedCountAsync(publishingHouseId: house.Id));

        // This removes the upper volume's two units and leaves the lower volume's one.
        await unitRepository.DeleteAllAsync(volumeId: upper.Id);
        Assert.Equal(1, await unitRepository.GetCountAsync(textbookId: textbook.Id));
    }
}

/*
 * Creates and updates publishers through the repository and applies the entity's name and
 * description limits before touching storage. Create builds a new entity and inserts it. Update
 * loads the stored publisher by id, overwrites all three fields and saves it, so an omitted
 * description is written as null rather than kept.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Volo.Abp;
using Volo.Abp.Domain.Services;
using Volo.Abp.Data;
using Microsoft.Extensions.Localization;
using RenraTia.Localization;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材出版社
/// </summary>
public abstract class PublishingHouseManagerBase : DomainService
{
    protected IPublishingHouseRepository _publishingHouseRepository;

    public PublishingHouseManagerBase(IPublishingHouseRepository publishingHouseRepository)
    {
        _publishingHouseRepository = publishingHouseRepository;
    }

    public virtual async Task<PublishingHouse> CreateAsync(
        string name, int sort, string description = null)
    {
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.Length(description, nameof(description), 500);

        var publishingHouse = new PublishingHouse(
         name ,sort, description
        );

        return await _publishingHouseRepository.InsertAsync(publishingHouse);
    }

    public virtual async Task<PublishingHouse> UpdateAsync(
        int id,
        string name, int sort, string description = null, [CanBeNull] string concurrencyStamp = null )
    {
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.Length(description, nameof(description), 500);

        // GetAsync throws when no publisher has this id, so nothing is changed in that case.
        var publishingHouse = await _publishingHouseRepository.GetAsync(id);

        publishingHouse.Name = name;
        publishingHouse.Sort = sort;
        publishingHouse.Description = description;

        // With a null stamp the loaded entity keeps its own stamp, so the save compares only
        // against what was just read.
        publishingHouse.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _publishingHouseRepository.UpdateAsync(publishingHouse);
    }

}

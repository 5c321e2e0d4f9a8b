/*
 * Creates and updates units through the repository and validates names, title and description
 * against the entity constructor's limits before building or loading anything. Create inserts a
 * new unit. Update loads the stored unit by id, overwrites every field and saves it. CoverId and
 * ActualId are value types, so they are always written, while an omitted title or description
 * becomes null.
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
/// 单元
/// </summary>
public abstract class UnitManagerBase : DomainService
{
    protected IUnitRepository _unitRepository;

    public UnitManagerBase(IUnitRepository unitRepository)
    {
        _unitRepository = unitRepository;
    }

    public virtual async Task<Unit> CreateAsync(
        int volumeId, int textbookId, int subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, string title = null, string description = null)
    {
        Check.NotNull(volumeId, nameof(volumeId));
        Check.NotNull(textbookId, nameof(textbookId));
        Check.NotNull(subjectId, nameof(subjectId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(title, nameof(title), 255, 0);
        Check.Length(description, nameof(description), 500);

        var unit = new Unit(
         volumeId, textbookId, subjectId, name, shortName, sort, coverId, published, actualId, title, description
        );

        return await _unitRepository.InsertAsync(unit);
    }

    public virtual async Task<Unit> UpdateAsync(
        int id,
        int volumeId, int textbookId, int subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, string title = null, string description = null, [CanBeNull] string concurrencyStamp = null )
    {
        // On update these checks are the only validation, because the fields are assigned through
        // setters rather than through the constructor.
        Check.NotNull(volumeId, nameof(volumeId));
        Check.NotNull(textbookId, nameof(textbookId));
        Check.NotNull(subjectId, nameof(subjectId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(title, nameof(title), 255, 0);
        Check.Length(description, nameof(description), 500);

        // Throws when the id is unknown, which leaves storage untouched.
        var unit = await _unitRepository.GetAsync(id);

        // Moving a unit to another volume, textbook or subject takes only these three assignments,
        // and no parent is checked for existence.
        unit.VolumeId = volumeId;
        unit.TextbookId = textbookId;
        unit.SubjectId = subjectId;
        unit.Name = name;
        unit.ShortName = shortName;
        unit.Sort = sort;
        unit.CoverId = coverId;
        unit.Published = published;
        unit.ActualId = actualId;
        unit.Title = title;
        unit.Description = description;

        // With a null stamp the loaded stamp is kept, so the save compares against what was just
        // read.
        unit.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _unitRepository.UpdateAsync(unit);
    }

}

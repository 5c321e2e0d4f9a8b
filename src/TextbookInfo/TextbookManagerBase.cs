/*
 * Creates and updates textbooks through the repository and checks the arguments before any entity
 * is built or loaded. The limits match the entity constructor: name 2 to 255 characters, short
 * name at most 255, StageId 0 to 6 inclusive, description at most 500. Create builds the entity
 * and inserts it. Update loads the textbook by id, overwrites every field including the optional
 * ones, then saves it.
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
/// 教材
/// </summary>
public abstract class TextbookManagerBase : DomainService
{
    protected ITextbookRepository _textbookRepository;

    public TextbookManagerBase(ITextbookRepository textbookRepository)
    {
        _textbookRepository = textbookRepository;
    }

    public virtual async Task<Textbook> CreateAsync(
        int subjectId, int publishingHouseId, string name, string shortName, int sort, bool published, int stageId, string description = null, Guid? coverId = null, string actualId = null, int? standardYear = null)
    {
        Check.NotNull(subjectId, nameof(subjectId));
        Check.NotNull(publishingHouseId, nameof(publishingHouseId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        // Check.Range rejects values outside 0 to 6, so a stage of 7 fails here before the entity
        // constructor is reached.
        Check.Range(stageId, nameof(stageId), 0, 6);
        Check.Length(description, nameof(description), 500);

        var textbook = new Textbook(
         subjectId, publishingHouseId, name, shortName, sort, published, stageId, description, coverId, actualId, standardYear
        );

        return await _textbookRepository.InsertAsync(textbook);
    }

    public virtual async Task<Textbook> UpdateAsync(
        int id,
        int subjectId, int publishingHouseId, string name, string shortName, int sort, bool published, int stageId, string description = null, Guid? coverId = null, string actualId = null, int? standardYear = null, [CanBeNull] string concurrencyStamp = null )
    {
        // On update these checks are the only validation, because the fields below are assigned
        // through setters rather than the constructor.
        Check.NotNull(subjectId, nameof(subjectId));
        Check.NotNull(publishingHouseId, nameof(publishingHouseId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Range(stageId, nameof(stageId), 0, 6);
        Check.Length(description, nameof(description), 500);

        // Throws when no textbook has this id, and no field is changed then.
        var textbook = await _textbookRepository.GetAsync(id);

        textbook.SubjectId = subjectId;
        textbook.PublishingHouseId = publishingHouseId;
        textbook.Name = name;
        textbook.ShortName = shortName;
        textbook.Sort = sort;
        textbook.Published = published;
        textbook.StageId = stageId;
        textbook.Description = description;
        // Optional arguments that are not passed arrive as null, so CoverId, ActualId,
        // StandardYear and Description are cleared rather than kept.
        textbook.CoverId = coverId;
        textbook.ActualId = actualId;
        textbook.StandardYear = standardYear;

        // The stamp is replaced only when one is given; otherwise the freshly loaded stamp stays.
        textbook.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _textbookRepository.UpdateAsync(textbook);
    }

}

/*
 * Creates and updates subjects through the repository after checking the same title and
 * description limits as the entity constructor. Update loads the subject by id and overwrites both
 * fields, so a missing description clears the stored one, then saves it.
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
/// 教材科目
/// </summary>
public abstract class SubjectManagerBase : DomainService
{
    protected ISubjectRepository _subjectRepository;

    public SubjectManagerBase(ISubjectRepository subjectRepository)
    {
        _subjectRepository = subjectRepository;
    }

    public virtual async Task<Subject> CreateAsync(
        string title, string description = null)
    {
        Check.NotNull(title, nameof(title));
        Check.Length(title, nameof(title), 255, 2);
        Check.Length(description, nameof(description), 500);

        var subject = new Subject(
         title, description
        );

        return await _subjectRepository.InsertAsync(subject);
    }

    public virtual async Task<Subject> UpdateAsync(
        int id,
        string title, string description = null, [CanBeNull] string concurrencyStamp = null )
    {
        Check.NotNull(title, nameof(title));
        Check.Length(title, nameof(title), 255, 2);
        Check.Length(description, nameof(description), 500);

        // Throws if no subject has this id, before any field is changed.
        var subject = await _subjectRepository.GetAsync(id);

        subject.Title = title;
        subject.Description = description;

        // Skipped when null, which keeps the stamp that was just loaded.
        subject.SetConcurrencyStampIfNotNull(concurrencyStamp);
        return await _subjectRepository.UpdateAsync(subject);
    }

}

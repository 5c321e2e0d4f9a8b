/*
 * Domain service that creates and updates Volume aggregates through IVolumeRepository. Both
 * methods apply the same text limits as the Volume constructor before touching the repository, so
 * bad input fails without a database read. CreateAsync builds a new volume, inserts it and returns
 * it. UpdateAsync loads a volume by Id, overwrites every field and saves it.
 */
using System;
using Volo.Abp;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using Volo.Abp.Data;
using Volo.Abp.BlobStoring.Database;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public abstract class VolumeManagerBase : DomainService
{
    protected IVolumeRepository _volumeRepository;

    public VolumeManagerBase(IVolumeRepository volumeRepository)
    {
        _volumeRepository = volumeRepository;
    }

    public virtual async Task<Volume> CreateAsync(
        int textbookId,
        int? subjectId,
        string name,
        string shortName,
        int sort,
        Guid coverId,
        bool published,
        int actualId,
        int gradeNo,
        int termNo,
        string? description = null)
    {
        Check.NotNull(textbookId, nameof(textbookId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(description, nameof(description), 500, 0);

        var volume = new Volume(
        textbookId, subjectId, name, shortName, sort, coverId, published, actualId, gradeNo, termNo, description
        );

        return await _volumeRepository.InsertAsync(volume);
    }

    public virtual async Task<Volume> UpdateAsync(
        int id,
        int textbookId,
        int? subjectId,
        string name,
        string shortName,
        int sort,
        Guid coverId,
        bool published,
        int actualId,
        int gradeNo,
        int termNo,
        string? description = null, string? concurrencyStamp = null)
    {
        Check.NotNull(textbookId, nameof(textbookId));
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(description, nameof(description), 500, 0);

        // GetAsync throws EntityNotFoundException when no volume has this Id. The checks above are
        // repeated because the public setters used below enforce nothing.
        var volume = await _volumeRepository.GetAsync(id);

        volume.TextbookId = textbookId;

        volume.SubjectId = subjectId;

        volume.Name = name;
        volume.ShortName = shortName;
        volume.Sort = sort;
        volume.CoverId = coverId;
        volume.Published = published;
        volume.ActualId = actualId;
        volume.GradeNo = gradeNo;
        volume.TermNo = termNo;
        volume.Description = description;

        // Only a non-null stamp replaces the loaded one. Passing the stamp the client last read
        // lets the store reject the save if the row changed in the meantime, instead of silently
        // overwriting it.
        volume.SetConcurrencyStampIfNotNull(concurrencyStamp);

        return await _volumeRepository.UpdateAsync(volume);
    }

}

/*
 * Holds a unit's names, title, description, cover, publish flag and the ids of its volume,
 * textbook and subject on an audited aggregate with an int key. Unlike on a textbook, CoverId is a
 * required Guid and ActualId is an int. The public constructor requires a name of 2 to 255
 * characters and a short name of at most 255. It allows a null or empty title of up to 255
 * characters and a description of up to 500, then copies every argument.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using JetBrains.Annotations;
using Volo.Abp;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RenraTia.TextbookInfo;

public abstract class UnitBase : AuditedAggregateRoot<int>
{
    public virtual string Name { get; set; }
    public virtual string ShortName { get; set; }
    public virtual string Title { get; set; }
    public virtual int Sort { get; set; }
    public virtual string Description { get; set; }
    public virtual Guid CoverId { get; set; }
    public virtual bool Published { get; set; }
    public virtual int ActualId { get; set; }
    public int VolumeId { get; set; }
    public int TextbookId { get; set; }
    public int SubjectId { get; set; }

    protected UnitBase()
    {

    }

    public UnitBase(
        int volumeId, int textbookId, int subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, string title = null, string description = null)
    {
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(title, nameof(title), 255, 0);
        Check.Length(description, nameof(description), 500);
        Name = name;
        ShortName = shortName;
        Sort = sort;
        CoverId = coverId;
        Published = published;
        ActualId = actualId;
        Title = title;
        Description = description;

        // The three parent ids are stored without checking that those records exist.
        VolumeId = volumeId;
        TextbookId = textbookId;
        SubjectId = subjectId;
    }

}

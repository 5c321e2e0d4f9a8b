/*
 * Holds a textbook's descriptive fields and the ids of its subject and publisher on an audited
 * aggregate with an int key. The public constructor requires a name of 2 to 255 characters and a
 * short name of at most 255 characters, which may be empty. It keeps StageId within 0 to 6 and the
 * description within 500 characters, then copies every argument as given.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using JetBrains.Annotations;
using Volo.Abp;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RenraTia.TextbookInfo;

public abstract class TextbookBase : AuditedAggregateRoot<int>
{
    public virtual string Name { get; set; }
    public virtual string ShortName { get; set; }
    public virtual string Description { get; set; }
    public virtual int Sort { get; set; }
    public virtual Guid? CoverId { get; set; }
    public virtual bool Published { get; set; }
    public virtual string ActualId { get; set; }
    public virtual int StageId { get; set; }
    public virtual int? StandardYear { get; set; }
    public int SubjectId { get; set; }
    public int PublishingHouseId { get; set; }

    protected TextbookBase()
    {

    }

    public TextbookBase(
        int subjectId, int publishingHouseId, string name, string shortName, int sort, bool published, int stageId, string description = null, Guid? coverId = null, string actualId = null, int? standardYear = null)
    {
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        // Both bounds are inclusive: 0 and 6 pass, while -1 or 7 throw ArgumentOutOfRangeException
        // naming stageId.
        if (stageId < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stageId), stageId, "The value of 'stageId' cannot be lower than " + 0);
        }

        if (stageId > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(stageId), stageId, "The value of 'stageId' cannot be greater than " + 6);
        }
        Check.Length(description, nameof(description), 500);
        Name = name;
        ShortName = shortName;
        Sort = sort;
        Published = published;
        StageId = stageId;
        Description = description;
        CoverId = coverId;
        ActualId = actualId;
        StandardYear = standardYear;

        // The subject and publisher ids are set last and are not checked against existing records.
        SubjectId = subjectId;
        PublishingHouseId = publishingHouseId;
    }

}

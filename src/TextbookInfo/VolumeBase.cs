/*
 * Holds a textbook volume as an int-keyed, audited aggregate root. It keeps names, sort order,
 * cover, publish flag, grade, term and links to a textbook and an optional subject. The
 * constructor checks text lengths and then copies every argument as given. Id is not set here.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities.Auditing;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public abstract class VolumeBase : AuditedAggregateRoot<int>
{
    public virtual string Name { get; set; } = default!;

    public virtual string ShortName { get; set; } = default!;

    public virtual int Sort { get; set; } = default!;

    public virtual string? Description { get; set; }

    public virtual Guid CoverId { get; set; } = default!;

    public virtual bool Published { get; set; } = default!;

    public virtual int ActualId { get; set; } = default!;

    public virtual int GradeNo { get; set; } = default!;

    public virtual int TermNo { get; set; } = default!;

    public int TextbookId { get; set; }

    public int? SubjectId { get; set; }

    protected VolumeBase()
    {

    }

    public VolumeBase(int textbookId, int? subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, int gradeNo, int termNo, string? description = null)

    {
        // Rules: name is required and 2–255 characters. Short name is required but may be empty,
        // up to 255. Description is null or up to 500. Check.Length throws ArgumentException on a
        // violation, so a failed check creates nothing.
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.NotNull(shortName, nameof(shortName));
        Check.Length(shortName, nameof(shortName), 255, 0);
        Check.Length(description, nameof(description), 500, 0);

        Name = name;
        ShortName = shortName;
        Sort = sort;
        CoverId = coverId;
        Published = published;
        ActualId = actualId;
        GradeNo = gradeNo;
        TermNo = termNo;
        Description = description;
        TextbookId = textbookId;
        SubjectId = subjectId;
    }

}

/*
 * Holds a subject's title and optional description on an audited aggregate with an int key. The
 * public constructor requires a title of 2 to 255 characters and allows a null description of up
 * to 500.
 */
using Volo.Abp.Domain.Entities.Auditing;
using JetBrains.Annotations;
using Volo.Abp;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RenraTia.TextbookInfo;

public abstract class SubjectBase : AuditedAggregateRoot<int>
{
    public virtual string Title { get; set; }
    public virtual string Description { get; set; }

    protected SubjectBase()
    {

    }

    public SubjectBase(
        string title, string description = null)
    {
        Check.NotNull(title, nameof(title));
        Check.Length(title, nameof(title), 255, 2);
        Check.Length(description, nameof(description), 500);
        Title = title;
        Description = description;
    }

}

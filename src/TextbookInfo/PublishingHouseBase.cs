/*
 * Holds a publisher's name, description and sort order on an audited aggregate with an int key.
 * The public constructor rejects a null name, a name outside 2 to 255 characters and a description
 * over 500 characters.
 */
using Volo.Abp.Domain.Entities.Auditing;
using JetBrains.Annotations;
using Volo.Abp;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RenraTia.TextbookInfo;

public abstract class PublishingHouseBase : AuditedAggregateRoot<int>
{
    public virtual string Name { get; set; }
    public virtual string Description { get; set; }
    public virtual int Sort { get; set; }

    /// <summary>
    /// The parameterless constructor is for persistence and skips all checks.
    /// </summary>
    protected PublishingHouseBase()
    {

    }

    public PublishingHouseBase(
        string name, int sort, string description = null)
    {
        Check.NotNull(name, nameof(name));
        Check.Length(name, nameof(name), 255, 2);
        Check.Length(description, nameof(description), 500);
        Name = name;
        Sort = sort;
        Description = description;
    }

}

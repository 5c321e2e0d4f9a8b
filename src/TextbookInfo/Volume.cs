/*
 * Concrete volume entity. The protected constructor serves ORM materialization. SetIdForCopy lets
 * code in the same assembly assign the otherwise protected int Id.
 */
using System;
using Volo.Abp.BlobStoring.Database;
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

public class Volume : VolumeBase
{
    protected Volume()
    {


    }

    public Volume(int textbookId, int? subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, int gradeNo, int termNo, string? description = null)
        : base(textbookId, subjectId, name, shortName, sort, coverId, published, actualId, gradeNo, termNo, description)
    {



    }

    internal void SetIdForCopy(int id)
    {
        Id = id;
    }

}

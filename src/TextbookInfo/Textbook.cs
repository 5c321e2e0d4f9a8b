/*
 * Concrete textbook entity. Its public constructor passes every argument unchanged to the base,
 * where validation happens, and SetIdForCopy lets code in this assembly set the Id directly.
 */
using System;
using Volo.Abp;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材
/// </summary>
public class Textbook : TextbookBase
{
    protected Textbook()
    {
    }

    public Textbook(
        int subjectId, int publishingHouseId, string name, string shortName, int sort, bool published, int stageId, string description = null, Guid? coverId = null, string actualId = null, int? standardYear = null)
        : base(subjectId, publishingHouseId, name, shortName, sort, published, stageId, description, coverId, actualId, standardYear)
    {
    }

    internal void SetIdForCopy(int id) => Id = id;
}

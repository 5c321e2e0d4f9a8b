/*
 * Concrete unit entity. Its public constructor forwards every argument unchanged to the base for
 * validation, and SetIdForCopy lets code in this assembly assign the Id directly.
 */
using System;
using Volo.Abp;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 单元
/// </summary>
public class Unit : UnitBase
{
    protected Unit()
    {
    }

    public Unit(
        int volumeId, int textbookId, int subjectId, string name, string shortName, int sort, Guid coverId, bool published, int actualId, string title = null, string description = null)
        : base(volumeId, textbookId, subjectId, name, shortName, sort, coverId, published, actualId, title, description)
    {
    }

    internal void SetIdForCopy(int id) => Id = id;
}

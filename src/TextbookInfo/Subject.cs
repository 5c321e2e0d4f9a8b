/*
 * Concrete subject entity. SetIdForCopy lets code in this assembly assign the Id directly.
 */
using Volo.Abp;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材科目
/// </summary>
public class Subject : SubjectBase
{
    protected Subject()
    {
    }

    public Subject(
        string title, string description = null)
        : base(title, description)
    {
    }

    internal void SetIdForCopy(int id) => Id = id;
}

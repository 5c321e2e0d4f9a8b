/*
 * Concrete publisher entity. SetIdForCopy lets code in this assembly give it a chosen Id, which
 * normal construction leaves at zero.
 */
using Volo.Abp;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材出版社
/// </summary>
public class PublishingHouse : PublishingHouseBase
{
    protected PublishingHouse()
    {
    }

    public PublishingHouse(
        string name, int sort, string description = null)
        : base(name, sort, description)
    {
    }

    internal void SetIdForCopy(int id) => Id = id;
}

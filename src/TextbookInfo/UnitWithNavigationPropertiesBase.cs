/*
 * Groups a unit with its volume, textbook and subject so they travel together. Each property stays
 * null until it is filled.
 */
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 单元
/// </summary>
public abstract class UnitWithNavigationPropertiesBase
{
    public Unit Unit { get; set; }

    public Volume Volume { get; set; }

    public Textbook Textbook { get; set; }

    public Subject Subject { get; set; }

    protected UnitWithNavigationPropertiesBase()
    {

    }
}

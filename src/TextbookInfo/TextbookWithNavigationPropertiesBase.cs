/*
 * Groups a textbook with its subject and publisher so they can be returned together. Each property
 * stays null until it is filled.
 */
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材
/// </summary>
public abstract class TextbookWithNavigationPropertiesBase
{
    public Textbook Textbook { get; set; }

    public Subject Subject { get; set; }

    public PublishingHouse PublishingHouse { get; set; }

    protected TextbookWithNavigationPropertiesBase()
    {

    }
}

/*
 * Concrete, publicly constructible form of the textbook, subject and publisher holder.
 */
using RenraTia.TextbookInfo;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材
/// </summary>
public class TextbookWithNavigationProperties : TextbookWithNavigationPropertiesBase
{
    public TextbookWithNavigationProperties()
    {

    }
}

/*
 * Concrete, instantiable textbook manager. It passes the repository to the base class and adds no
 * rules.
 */
using RenraTia.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 教材
/// </summary>
public class TextbookManager : TextbookManagerBase
{
    public TextbookManager(ITextbookRepository textbookRepository)
        : base(textbookRepository)
    {

    }
}

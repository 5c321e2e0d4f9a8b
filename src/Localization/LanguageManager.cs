/*
 * Holds the domain rules for the language list. CreateAsync validates the culture and display
 * name, rejects duplicates and any request once 100 languages exist, and returns a new entity that
 * it does not save. ValidateEnabledCountAsync guards against leaving no enabled language.
 * Persisting the result is up to the caller.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Localization;

namespace RenraTia.Localization;

/// <summary>
/// 处理语言列表本身的业务规则。领域服务不依赖 HTTP、CurrentTenant 或 Identity 用户。
/// </summary>
public class LanguageManager : DomainService
{
    private readonly IRepository<AppLanguage, Guid> _languageRepository;

    public LanguageManager(IRepository<AppLanguage, Guid> languageRepository)
    {
        _languageRepository = languageRepository;
    }

    public virtual async Task<AppLanguage> CreateAsync(string cultureName, string displayName, bool isEnabled = true)
    {
        ValidateCulture(cultureName);
        Check.NotNullOrWhiteSpace(displayName, nameof(displayName), maxLength: 128);

        // The duplicate check and the new language use the trimmed culture name.
        cultureName = cultureName.Trim();
        if (await _languageRepository.AnyAsync(x => x.CultureName == cultureName))
        {
            throw new BusinessException("RenraTia:Localization:LanguageAlreadyExists");
        }

        // Counts every language, enabled or not, so once 100 exist the next creation fails.
        var count = await _languageRepository.GetCountAsync();
        if (count >= 100)
        {
            throw new BusinessException("RenraTia:Localization:LanguageCountExceeded");
        }

        return new AppLanguage(GuidGenerator.Create(), cultureName, displayName, isEnabled);
    }

    public virtual async Task ValidateEnabledCountAsync(Guid languageId)
    {
        // Loads every language and looks for an enabled one other than languageId. Call it before
        // disabling or removing that language. For example, if only "en" is enabled, passing en's
        // id throws.
        var languages = await _languageRepository.GetListAsync();
        if (!languages.Any(x => x.Id != languageId && x.IsEnabled))
        {
            throw new BusinessException("RenraTia:Localization:AtLeastOneEnabledLanguage");
        }
    }

    public virtual void ValidateCultureName(string cultureName)
    {
        ValidateCulture(cultureName);
    }

    /// <summary>
    /// 保留用户原样，仅校验是不是 .NET 认识的文化名（"en" 与 "en-US" 都合法）。
    /// </summary>
    private static void ValidateCulture(string cultureName)
    {
        Check.NotNullOrWhiteSpace(cultureName, nameof(cultureName), maxLength: 32);

        try
        {
            // The name is trimmed only for this check, which throws CultureNotFoundException for
            // names .NET does not know.
            System.Globalization.CultureInfo.GetCultureInfo(cultureName.Trim());
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            throw new BusinessException("RenraTia:Localization:InvalidCultureName");
        }
    }
}

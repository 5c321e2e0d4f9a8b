/*
 * Appends the enabled database languages to the shared AbpLocalizationOptions language list,
 * reading them through a fresh scope and unit of work from the root provider. Languages that are
 * already configured are left alone. Each invalid entry is logged and skipped. Every failure is
 * logged as a warning rather than thrown, so errors never reach the caller.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using Volo.Abp.Localization;

namespace RenraTia.Localization
{
    public class LanguageRuntimeMerger : ILanguageRuntimeMerger, ISingletonDependency
    {
        public async Task MergeEnabledLanguagesAsync(IServiceProvider rootServiceProvider)
        {
            var logger = rootServiceProvider
                .GetRequiredService<ILoggerFactory>()
                .CreateLogger("RenraTia.Localization");

            try
            {
                // Changes are made to this options instance, so later readers of the same instance
                // see the added languages.
                var options = rootServiceProvider
                    .GetRequiredService<IOptions<AbpLocalizationOptions>>()
                    .Value;

                List<AppLanguage> languages;
                try
                {
                    // A scope from the root provider gives the repository and unit of work their
                    // own lifetime, which ends when the read finishes.
                    using (var scope = rootServiceProvider.CreateScope())
                    {
                        var unitOfWorkManager = scope.ServiceProvider
                            .GetRequiredService<IUnitOfWorkManager>();
                        var repository = scope.ServiceProvider
                            .GetRequiredService<IReadOnlyRepository<AppLanguage, Guid>>();

                        using var uow = unitOfWorkManager.Begin(
                            requiresNew: true,
                            isTransactional: false);

                        languages = await repository.GetListAsync(x => x.IsEnabled);
                        await uow.CompleteAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Returning here leaves the options untouched, so the configured languages
                    // stay the only ones.
                    logger.LogWarning(ex, "读取语言配置失败，语言列表回退为启动配置。");
                    return;
                }

                var added = 0;
                // Culture names are matched ordinally and case-sensitively, so "en-us" in the
                // database is added even when "en-US" is configured. If two rows share a name, the
                // second is skipped because the first is already in the list.
                foreach (var language in languages)
                {
                    // 已在配置中声明的语言不覆盖，避免与开发期硬编码冲突。
                    if (options.Languages.Any(x => x.CultureName == language.CultureName))
                    {
                        continue;
                    }

                    try
                    {
                        options.Languages.Add(new LanguageInfo(
                            language.CultureName,
                            language.CultureName,
                            language.DisplayName));
                        added++;
                    }
                    catch (Exception ex)
                    {
                        // 无效文化名称（如数据异常）仅跳过该条，避免破坏全局配置。
                        logger.LogWarning(ex, "语言 {CultureName} 不是有效的文化名称，已跳过。", language.CultureName);
                    }
                }

                // Logs only when something was added, so a run that adds nothing is silent.
                if (added > 0)
                {
                    logger.LogInformation(
                        "已从数据库合并 {Count} 个启用语言到本地化配置。",
                        added);
                }
            }
            catch (Exception ex)
            {
                // 其余阶段失败也整体跳过：
                // 宁可语言列表缺项，也不能把应用启动崩掉。
                logger.LogWarning(ex, "合并数据库语言配置失败。");
            }
        }
    }
}

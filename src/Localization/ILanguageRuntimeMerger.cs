/*
 * Contract for adding the enabled database languages to the configured language list at run time.
 */
using System;
using System.Threading.Tasks;

namespace RenraTia.Localization;

public interface ILanguageRuntimeMerger
{
    Task MergeEnabledLanguagesAsync(IServiceProvider rootServiceProvider);
}

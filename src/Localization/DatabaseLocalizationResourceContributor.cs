/*
 * Feeds database texts into ABP localization. Initialize records which resource this contributor
 * serves. Both the single-name lookup and the dictionary fill then read that resource's texts for
 * a culture from the static snapshot store, never the database. Edits therefore appear only after
 * the store's next reload, which Invalidate can request.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Localization;

namespace RenraTia.Localization
{
    /// <summary>
    /// 让本地化资源支持“租户/语言级别资源”。
    /// ABP 会为每个文化查询多个资源合并后的结果，后面的资源覆盖前面的资源。
    /// </summary>
    /// <remarks>
    /// 运行时读取放在 <see cref="LocalizationSnapshotStore"/> 后台快照中，不会在每次文本查找时访问数据库。
    /// </remarks>
    public class DatabaseLocalizationResourceContributor :
        ILocalizationResourceContributor,
        ISingletonDependency
    {
        /// <summary>
        /// Set by Initialize and used as the first half of every snapshot key, so lookups depend on
        /// Initialize having run.
        /// </summary>
        private string _resourceName;

        /// <summary>
        /// 数据库文本可在运行期变化，因此声明为动态资源。
        /// </summary>
        public bool IsDynamic => true;

        public void Initialize(LocalizationResourceInitializationContext context)
        {
            _resourceName = context.Resource.ResourceName;
        }

        public LocalizedString GetOrNull(string cultureName, string name)
        {
            var texts = LocalizationSnapshotStore.GetTexts(_resourceName, cultureName);
            // A missing resource/culture group and a missing name both return null, meaning this
            // contributor supplies no text for that name.
            if (texts == null || !texts.TryGetValue(name, out var value))
            {
                return null;
            }

            return new LocalizedString(name, value);
        }

        public void Fill(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            var texts = LocalizationSnapshotStore.GetTexts(_resourceName, cultureName);
            if (texts == null)
            {
                return;
            }

            foreach (var (name, value) in texts)
            {
                // Indexer assignment overwrites entries already in the dictionary, so database
                // texts replace earlier values for the same name.
                dictionary[name] = new LocalizedString(name, value);
            }
        }

        public async Task FillAsync(string cultureName, Dictionary<string, LocalizedString> dictionary)
        {
            // Unlike Fill, no null check is needed, because GetTextsAsync substitutes an empty
            // dictionary for a missing group.
            var texts = await LocalizationSnapshotStore.GetTextsAsync(_resourceName, cultureName);
            foreach (var (name, value) in texts)
            {
                dictionary[name] = new LocalizedString(name, value);
            }
        }

        /// <summary>
        /// 语言由 <see cref="DbLanguageProvider"/> 动态提供，因此这里不能参与静态语言列表缓存。
        /// </summary>
        public Task<IEnumerable<string>> GetSupportedCulturesAsync()
        {
            return Task.FromResult<IEnumerable<string>>(Array.Empty<string>());
        }

        /// <summary>
        /// 兼容后台管理页调用：触发一次快照刷新；资源和文化名参数在这里保留兼容。
        /// </summary>
        public static void Invalidate(string resourceName = null, string cultureName = null)
        {
            // Both arguments are ignored. Every call schedules a reload of the whole snapshot in
            // the background and returns before that reload finishes.
            LocalizationSnapshotStore.TriggerReload();
        }
    }
}

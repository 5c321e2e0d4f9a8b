/*
 * Entity for one language a tenant enables. The culture name passes through one shared check on
 * both write paths, the constructor and ChangeCultureName. DisplayName and IsEnabled can be
 * assigned freely after construction.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Localization
{
    /// <summary>
    /// 租户内启用的语言。CultureName 同时被资源层和框架层消费：
    /// 列入此表等价于代码配置中的 <c>AddLanguage</c>。
    /// </summary>
    public class AppLanguage : Entity<Guid>
    {
        public virtual string CultureName { get; protected set; }

        /// <summary>
        /// 语言的显示名称，前端直接使用。
        /// </summary>
        public virtual string DisplayName { get; set; }

        public virtual bool IsEnabled { get; set; }

        /// <summary>
        /// This protected parameterless constructor builds the object without any of the checks,
        /// for example when it is loaded from storage.
        /// </summary>
        protected AppLanguage()
        {
        }

        public AppLanguage(Guid id, string cultureName, string displayName, bool isEnabled = true)
            : base(id)
        {
            SetCultureNameInternal(cultureName);
            // Only the constructor enforces a non-blank DisplayName of at most 128 characters.
            // Later assignments through the public setter are not checked.
            DisplayName = Check.NotNullOrWhiteSpace(displayName, nameof(displayName), maxLength: 128);
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// 修改文化名称。
        /// </summary>
        public virtual void ChangeCultureName(string cultureName)
        {
            SetCultureNameInternal(cultureName);
        }

        private void SetCultureNameInternal(string cultureName)
        {
            // Rejects null, blank or longer than 32 characters. The value is stored as given, not
            // trimmed.
            CultureName = Check.NotNullOrWhiteSpace(cultureName, nameof(cultureName), maxLength: 32);
        }
    }
}

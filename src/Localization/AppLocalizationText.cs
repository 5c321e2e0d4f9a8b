/*
 * Entity for one overriding text, identified by resource, culture and name.
 * LocalizationSnapshotStore reads these rows and groups them into the snapshot that
 * DatabaseLocalizationResourceContributor serves. The three identifying fields are fixed after
 * construction. Only Value can change, through SetValue or its public setter.
 */
using System;
using Volo.Abp;
using Volo.Abp.Domain.Entities;

namespace RenraTia.Localization
{
    /// <summary>
    /// 租户内自定义的本地化文本，覆盖代码里的默认值。
    /// 由 <see cref="DatabaseLocalizationResourceContributor"/> 在运行期读取。
    /// </summary>
    public class AppLocalizationText : Entity<Guid>
    {
        /// <summary>
        /// 资源名称，如 <c>RenraTia</c>，要和 <see cref="Volo.Abp.Localization.LocalizationResourceAttribute"/> 对上。
        /// </summary>
        public virtual string ResourceName { get; protected set; }

        public virtual string CultureName { get; protected set; }

        public virtual string Name { get; protected set; }

        /// <summary>
        /// The public setter does not apply the blank and 8192-character checks that the
        /// constructor and SetValue apply.
        /// </summary>
        public virtual string Value { get; set; }

        protected AppLocalizationText()
        {
        }

        public AppLocalizationText(
            Guid id,
            string resourceName,
            string cultureName,
            string name,
            string value)
            : base(id)
        {
            // Each field is checked for null, whitespace and its length limit in turn. The first
            // failing value throws before the entity exists, so the constructor never produces a
            // blank text.
            ResourceName = Check.NotNullOrWhiteSpace(resourceName, nameof(resourceName), maxLength: 64);
            CultureName = Check.NotNullOrWhiteSpace(cultureName, nameof(cultureName), maxLength: 32);
            Name = Check.NotNullOrWhiteSpace(name, nameof(name), maxLength: 256);
            Value = Check.NotNullOrWhiteSpace(value, nameof(value), maxLength: 8192);
        }

        public virtual void SetValue(string value)
        {
            Value = Check.NotNullOrWhiteSpace(value, nameof(value), maxLength: 8192);
        }
    }
}

/*
 * Models one batch of textbook content publishing as an aggregate. The constructor checks the
 * batch number and the scope value and starts the record in the Running state with zeroed success
 * and failure counts. A publishing run then sets the counters with UpdateCounters, takes the final
 * status from ResolveStatus and closes the record with MarkFinished. A record left Running can be
 * detected with IsStaleRunning and closed with MarkStale. ContentScopeExpansion is a plain
 * container for the subjects, textbooks, volumes, units, publishers and id arrays that a scope
 * resolves to.
 */
using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Entities.Auditing;

namespace RenraTia.MultiTenancy
{
    /// <summary>
    /// 内容发布记录（聚合根）
    /// 状态跟随批量处理流程变更。
    /// </summary>
    public class ContentPublishRecord : FullAuditedAggregateRoot<Guid>
    {
        /// <summary>
        /// 本次发布的批次号
        /// </summary>
        public virtual string BatchNo { get; protected set; } = string.Empty;

        /// <summary>
        /// 发布范围类型
        /// </summary>
        public virtual ContentPublishScopeType ScopeType { get; protected set; }

        /// <summary>
        /// 发布范围的标识值（全量发布时为 null，按科目或教材发布时不能为空）
        /// </summary>
        public virtual string? ScopeValue { get; protected set; }

        /// <summary>
        /// 本次发布实际包含的教材 ID 集合
        /// </summary>
        public virtual int[] AffectedTextbookIds { get; protected set; } = Array.Empty<int>();

        /// <summary>
        /// 本次发布实际包含的科目 ID 集合
        /// </summary>
        public virtual int[] AffectedSubjectIds { get; protected set; } = Array.Empty<int>();

        /// <summary>
        /// 发布开始时间
        /// </summary>
        public virtual DateTime StartedAt { get; protected set; }

        /// <summary>
        /// 发布完成时间（进行中为 null）
        /// </summary>
        public virtual DateTime? FinishedAt { get; protected set; }

        /// <summary>
        /// 发布状态
        /// </summary>
        public virtual ContentPublishStatus Status { get; protected set; }

        /// <summary>
        /// 总数量
        /// </summary>
        public virtual int Total { get; protected set; }

        /// <summary>
        /// 成功数量
        /// </summary>
        public virtual int Succeeded { get; protected set; }

        /// <summary>
        /// 失败数量
        /// </summary>
        public virtual int Failed { get; protected set; }

        /// <summary>
        /// Parameterless constructor used when the record is materialised from storage.
        /// </summary>
        protected ContentPublishRecord()
        {
        }

        public ContentPublishRecord(
            Guid id,
            string batchNo,
            DateTime startedAt,
            ContentPublishScopeType scopeType,
            string? scopeValue,
            int total,
            int[]? affectedTextbookIds = null,
            int[]? affectedSubjectIds = null) : base(id)
        {
            // The batch number must be non-blank and no longer than 32 characters. The scope value
            // is limited to 2000 characters.
            Check.NotNullOrWhiteSpace(batchNo, nameof(batchNo));
            Check.Length(batchNo, nameof(batchNo), 32);
            Check.Length(scopeValue, nameof(scopeValue), 2000);

            // A whitespace-only scope value is treated as missing, and any other value is trimmed.
            // For example, " 12 " is stored as "12".
            var resolvedScopeValue = scopeValue is null || string.IsNullOrWhiteSpace(scopeValue)
                ? null
                : scopeValue.Trim();

            if (scopeType == ContentPublishScopeType.AllTextbooks && resolvedScopeValue is not null)
            {
                throw new ArgumentException("全量推送时 ScopeValue 必须为空。", nameof(scopeValue));
            }
            if (scopeType != ContentPublishScopeType.AllTextbooks && resolvedScopeValue is null)
            {
                throw new ArgumentException("按科目/按教材推送时 ScopeValue 不能为空。", nameof(scopeValue));
            }

            BatchNo = batchNo;
            StartedAt = startedAt;
            ScopeType = scopeType;
            ScopeValue = resolvedScopeValue;
            Status = ContentPublishStatus.Running;
            // A negative total is stored as 0. Null id arrays become empty arrays, so the
            // affected-id properties are never null.
            Total = total < 0 ? 0 : total;
            Succeeded = 0;
            Failed = 0;

            AffectedTextbookIds = affectedTextbookIds ?? Array.Empty<int>();
            AffectedSubjectIds = affectedSubjectIds ?? Array.Empty<int>();
        }

        public ContentPublishRecord UpdateCounters(int total, int succeeded, int failed)
        {
            // Each counter is clamped at 0 on its own. No check ties Succeeded plus Failed to
            // Total.
            Total = total < 0 ? 0 : total;
            Succeeded = succeeded < 0 ? 0 : succeeded;
            Failed = failed < 0 ? 0 : failed;
            return this;
        }

        public ContentPublishRecord MarkFinished(ContentPublishStatus status, DateTime finishedAt)
        {
            // Sets whatever status is given, regardless of the current one, so closing the record
            // is left to the caller.
            Status = status;
            FinishedAt = finishedAt;
            return this;
        }

        /// <summary>
        /// 判断这条 Running 记录是否已疑似失联。
        /// Running 状态且启动时间距离"现在"达到 30 分钟即视为失联。
        /// </summary>
        public virtual bool IsStaleRunning(DateTime now) =>
            Status == ContentPublishStatus.Running &&
            (now - StartedAt) >= TimeSpan.FromMinutes(30);

        /// <summary>
        /// 把疑似失联的 Running 记录收口为 <see cref="ContentPublishStatus.PartialFailed"/>，
        /// 只修改状态与结束时间。
        /// </summary>
        public virtual ContentPublishRecord MarkStale(DateTime now) =>
            MarkFinished(ContentPublishStatus.PartialFailed, now);

        /// <summary>
        /// 根据计数自动计算最终状态。
        /// 当 Failed == 0 且 Succeeded 不为 0 时为完成，否则为部分失败。
        /// </summary>
        public ContentPublishStatus ResolveStatus()
        {
            // Worked cases: 5 succeeded and 0 failed gives Completed, 0 succeeded and 0 failed
            // gives PartialFailed, and 5 succeeded and 1 failed gives PartialFailed.
            if (Failed <= 0 && Succeeded != 0)
            {
                return ContentPublishStatus.Completed;
            }

            return ContentPublishStatus.PartialFailed;
        }
    }

    /// <summary>
    /// 按发布范围类型展开后得到的目标内容集合
    /// </summary>
    public sealed class ContentScopeExpansion
    {
        /// <summary>
        /// All collections are init-only and start empty, so an expansion that matches nothing
        /// still returns non-null lists and arrays.
        /// </summary>
        public List<RenraTia.TextbookInfo.Subject> Subjects { get; init; } = new();
        public List<RenraTia.TextbookInfo.Textbook> Textbooks { get; init; } = new();
        public List<RenraTia.TextbookInfo.Volume> Volumes { get; init; } = new();
        public List<RenraTia.TextbookInfo.Unit> Units { get; init; } = new();
        public List<RenraTia.TextbookInfo.PublishingHouse> PublishingHouses { get; init; } = new();
        public int[] TextbookIds { get; init; } = Array.Empty<int>();
        public int[] SubjectIds { get; init; } = Array.Empty<int>();
    }
}
